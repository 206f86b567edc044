/*
 * Runs the installer end to end in one of two ways: as a separate mono process with /auto,
 * checking its exit code, or by opening the Instalador window on its own STA thread and polling
 * its controls for visible text. The constructor empties the shared temp folders. It also points
 * URL_AGENTE at a port where nothing listens, so tests that never call Servir see a failed
 * download. Tests that need a download call Servir before Rodar or Abrir. Servir serves the agent
 * stub through python's http.server and replaces URL_AGENTE. Dispose closes the window on its own
 * thread and kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// O instalador como o usuario o usa: o programa compilado, ou a janela de verdade aberta aqui,
// com o substituto do servidor (python3 -m http.server) servindo o substituto do agente (stubs/Agente).
public class InstaladorTestes : IDisposable
{
    /// <summary>
    /// Same folder the ServiceController and Agente stubs use, so a file here is a registered
    /// service.
    /// </summary>
    private readonly string servicos = Path.Combine(Path.GetTempPath(), "Servicos");
    /// <summary>
    /// Folder where the tests expect instalacao.log and the downloaded agent.
    /// </summary>
    private readonly string pasta = Path.Combine(Path.GetTempPath(), "AllerelSuporte");
    private readonly string servido = Path.Combine(Path.GetTempPath(), "ServidorTeste");
    private Process servidor;
    private Instalador janela;

    public InstaladorTestes()
    {
        foreach (string p in new[] { servicos, pasta, servido })
            if (Directory.Exists(p)) Directory.Delete(p, true);
        Directory.CreateDirectory(servicos);
        Directory.CreateDirectory(servido);
        // porta sem ninguem ouvindo, ate um teste subir o servidor
        Environment.SetEnvironmentVariable("URL_AGENTE", "http://127.0.0.1:" + Porta_livre() + "/meshagents?id=4");
        // Environment variables are process-wide, so a value of 120 left by an earlier test would
        // reach every later agent.
        Environment.SetEnvironmentVariable("AGENTE_SEGURA_SAIDA", null);
    }

    public void Dispose()
    {
        // The form belongs to the thread that Abrir starts, so Close has to run there through
        // Invoke.
        if (janela != null) janela.Invoke((MethodInvoker)janela.Close);
        if (servidor != null) servidor.Kill();
    }

    [Fact]
    public void Ja_instalado_fecha_com_auto_e_oferece_reinstalar()
    {
        // A running service named "Mesh Agent" makes the installer treat the agent as installed.
        // With /auto it exits with 0, and the window offers Reinstalar without writing a log.
        File.WriteAllText(Path.Combine(servicos, "Mesh Agent"), "Running");
        Assert.Equal(0, Rodar("/auto"));

        Abrir();
        Esperar("O Suporte Remoto já está instalado");
        Esperar("Reinstalar");
        Assert.False(File.Exists(Path.Combine(pasta, "instalacao.log")));
    }

    [Fact]
    public void Instala_e_fecha_sozinho_com_auto()
    {
        // 600000 bytes passes the size check that the bare agent fails in
        // Arquivo_pequeno_e_bloqueio_do_antivirus.
        Servir(600000);
        Assert.Equal(0, Rodar("/auto"));

        Assert.Equal("Running", File.ReadAllText(Path.Combine(servicos, "AllerelSuporteRemoto")));
        Assert.False(File.Exists(Path.Combine(pasta, "AllerelSuporteRemoto64.exe")));
        Assert.EndsWith(" OK", File.ReadAllText(Path.Combine(pasta, "instalacao.log")).TrimEnd());

        // um filho do agente que segura a saida aberta nao trava o instalador
        File.Delete(Path.Combine(servicos, "AllerelSuporteRemoto"));
        // The agent now leaves a `sleep 120` child holding its output. If the installer waited for
        // that output to close, it would pass Rodar's 60-second limit.
        Environment.SetEnvironmentVariable("AGENTE_SEGURA_SAIDA", "120");
        Assert.Equal(0, Rodar("/auto"));
    }

    [Fact]
    public void Sem_servidor_mostra_a_falha_e_copia_os_detalhes()
    {
        // No Servir here, so the download goes to the port with no listener.
        Abrir();
        Esperar("Não foi possível baixar o Suporte Remoto");
        string registro = File.ReadAllText(Path.Combine(pasta, "instalacao.log"));
        Assert.Contains("FALHOU", registro);

        Control botao = Esperar("Copiar detalhes");
        janela.Invoke((MethodInvoker)((Button)botao).PerformClick);
        Esperar("Copiado!");
        // The clipboard is read on the STA window thread, and it must hold the whole log file.
        Assert.Equal(registro, (string)janela.Invoke((Func<string>)Clipboard.GetText));
    }

    [Fact]
    public void Arquivo_pequeno_e_bloqueio_do_antivirus()
    {
        Servir(0);
        Abrir();
        Esperar("O antivírus bloqueou o Suporte Remoto");
        // No service file means the agent never ran.
        Assert.Empty(Directory.GetFiles(servicos));
    }

    [Fact]
    public void Reinstalar_instala_de_novo()
    {
        File.WriteAllText(Path.Combine(servicos, "AllerelSuporteRemoto"), "Running");
        Servir(600000);
        Abrir();
        Control botao = Esperar("Reinstalar");
        janela.Invoke((MethodInvoker)((Button)botao).PerformClick);

        Esperar("Pronto! Suporte Remoto instalado");
        Assert.EndsWith(" OK", File.ReadAllText(Path.Combine(pasta, "instalacao.log")).TrimEnd());
    }

    // ----------------- ajudantes -----------------

    private static int Porta_livre()
    {
        // Port 0 lets the OS choose a free port. It is released at Stop, so another process could
        // take it before it is used.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    // Serve o agente completado com zeros ate o tamanho pedido (0: so o agente)
    private void Servir(int tamanho)
    {
        string agente = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agente.exe");
        byte[] bytes = File.ReadAllBytes(agente);
        // Resize pads with zeros. An agent smaller than 600000 bytes grows to exactly 600000, and
        // Servir(0) leaves it unchanged.
        Array.Resize(ref bytes, Math.Max(bytes.Length, tamanho));
        // http.server drops the query string, so /meshagents?id=4 maps to this file.
        File.WriteAllBytes(Path.Combine(servido, "meshagents"), bytes);

        int porta = Porta_livre();
        servidor = Process.Start(new ProcessStartInfo("python3",
            "-m http.server " + porta + " --bind 127.0.0.1 --directory " + servido) { UseShellExecute = false });
        Environment.SetEnvironmentVariable("URL_AGENTE", "http://127.0.0.1:" + porta + "/meshagents?id=4&meshid=MESH_ID_PLACEHOLDER");
        // Retries the connection up to 101 times, 100 ms apart, and then rethrows the last
        // SocketException.
        for (int i = 0; ; i++)
        {
            try { using (new TcpClient("127.0.0.1", porta)) return; }
            catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
        }
    }

    private static int Rodar(string argumentos)
    {
        string exe = typeof(Instalador).Assembly.Location;
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos) { UseShellExecute = false }))
        {
            // The process is killed before the assert, so a hung installer does not outlive the
            // test. ExitCode is read only once the process has exited.
            bool fechou = p.WaitForExit(60000);
            if (!fechou) p.Kill();
            Assert.True(fechou, "o instalador nao fechou sozinho");
            return p.ExitCode;
        }
    }

    private void Abrir()
    {
        ManualResetEvent aberta = new ManualResetEvent(false);
        Thread tela = new Thread(delegate ()
        {
            janela = new Instalador();
            janela.Shown += delegate { aberta.Set(); };
            Application.Run(janela);
        });
        // WinForms and the clipboard need an STA thread. A background thread does not keep the
        // test process alive.
        tela.SetApartmentState(ApartmentState.STA);
        tela.IsBackground = true;
        tela.Start();
        Assert.True(aberta.WaitOne(30000), "a janela nao abriu");
    }

    // Espera ate 60 segundos um controle visivel com este texto
    private Control Esperar(string texto)
    {
        // 600 tries of 100 ms make the 60 seconds. Only the form's direct children are searched,
        // not nested controls.
        for (int i = 0; i < 600; i++)
        {
            Control achado = (Control)janela.Invoke((Func<Control>)delegate
            {
                return janela.Controls.Cast<Control>().FirstOrDefault(c => c.Visible && c.Text == texto);
            });
            if (achado != null) return achado;
            Thread.Sleep(100);
        }
        throw new Exception("não apareceu: " + texto);
    }
}
