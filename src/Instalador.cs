/*
 * Downloads a remote-support agent executable, runs it with "-fullinstall" and confirms its
 * Windows service ends up running, all behind a small progress dialog. When the window is shown,
 * Ao_abrir rejects 32-bit Windows and skips the install if a known service is already running;
 * otherwise Iniciar starts Instalar on a background thread. That thread reports steps through
 * Status, which hands label changes to the UI thread with BeginInvoke, and appends timestamped
 * lines to the shared log. Expected failures are thrown as Falha, which carries a title and a
 * message. At the end the log is saved to the temp folder, Mostrar_fim shows the result, and the
 * trabalhando flag stops the window from closing while work runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Aplicativo ("EXE") que de verdade instala o suporte remoto.

public class Instalador : Form
{
    /// <summary>
    /// The address comes from the URL_AGENTE environment variable when it is set, and from the
    /// built-in value otherwise.
    /// </summary>
    private readonly string URL_AGENTE = Environment.GetEnvironmentVariable("URL_AGENTE") ?? "https://www.suporte-remoto.example:4430/meshagents?id=4&meshid=MESH_ID_PLACEHOLDER";

    private readonly Color AZUL = Color.FromArgb(21, 101, 192);

    private readonly Label lblTitulo = new Label();
    private readonly Label lblStatus = new Label();
    private readonly ProgressBar barra = new ProgressBar();
    private readonly Button btnAcao = new Button();
    private readonly Button btnFechar = new Button();

    /// <summary>
    /// The working folder under the user's temp path holds the downloaded exe and instalacao.log;
    /// only the exe is deleted, and only after a successful install.
    /// </summary>
    private readonly string pasta = Path.Combine(Path.GetTempPath(), "AllerelSuporte");
    private readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Set in Iniciar and cleared inside the BeginInvoke callback at the end of Instalar, so only
    /// the UI thread touches it.
    /// </summary>
    private bool trabalhando;

    /// <summary>
    /// Windows Forms and the Clipboard call in Acao_click need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Instalador());
    }

    public Instalador()
    {
        Text = "Allerel Sistemas - Suporte Remoto";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 250);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        // If the icon can't be extracted, the window keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Panel topo = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = AZUL };
        Label lblMarca = new Label
        {
            Text = "Suporte Remoto - Allerel Sistemas",
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 14f),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        topo.Controls.Add(lblMarca);
        Controls.Add(topo);

        lblTitulo.SetBounds(24, 80, 432, 26);
        lblTitulo.Font = new Font("Segoe UI Semibold", 11f);
        lblTitulo.Text = "Preparando...";

        lblStatus.SetBounds(24, 108, 432, 54);
        lblStatus.ForeColor = Color.FromArgb(90, 90, 90);

        barra.SetBounds(24, 166, 432, 14);
        barra.Style = ProgressBarStyle.Marquee;
        barra.MarqueeAnimationSpeed = 30;

        btnAcao.SetBounds(236, 198, 120, 34);
        btnAcao.FlatStyle = FlatStyle.Flat;
        btnAcao.BackColor = AZUL;
        btnAcao.ForeColor = Color.White;
        btnAcao.FlatAppearance.BorderSize = 0;
        btnAcao.Visible = false;

        btnFechar.SetBounds(364, 198, 92, 34);
        btnFechar.Text = "Fechar";
        btnFechar.FlatStyle = FlatStyle.Flat;
        btnFechar.Click += delegate { Close(); };
        btnAcao.Click += Acao_click;

        Controls.Add(lblTitulo);
        Controls.Add(lblStatus);
        Controls.Add(barra);
        Controls.Add(btnAcao);
        Controls.Add(btnFechar);

        // The work starts on Shown rather than in the constructor, so the window handle exists
        // before the worker thread calls BeginInvoke.
        Shown += Ao_abrir;
        // This blocks every close while work runs, including the title-bar X, not just the Fechar
        // button, which is disabled during the install.
        FormClosing += delegate (object s, FormClosingEventArgs e) { if (trabalhando) e.Cancel = true; };
    }

    // ----------------- fluxo -----------------

    public void Ao_abrir(object sender, EventArgs e)
    {
        if (!Environment.Is64BitOperatingSystem)
        {
            Mostrar_fim(false, "Windows 32 bits não atendido",
                "O Suporte Remoto da Allerel Sistemas funciona só em Windows 64 bits.", "");
            return;
        }

        string instalado = Servico_instalado();
        // Only a service that is both found and running counts as installed; a stopped one falls
        // through to a fresh install.
        if (instalado != "" && Servico_rodando(instalado))
        {
            // E so fechar e fim - o usuario ja tem o suporte instalado
            if (Modo_auto()) { Close(); return; }
            Mostrar_fim(true, "O Suporte Remoto já está instalado",
                "Este computador já está pronto para receber o suporte da Allerel Sistemas.", "Reinstalar");
            return;
        }

        Iniciar();
    }

    public void Acao_click(object sender, EventArgs e)
    {
        // Mostrar_fim sets the button's text, and that text decides the button's role; "Copiado!"
        // keeps the copy role, so later clicks copy again. A clipboard error leaves the text
        // unchanged.
        if (btnAcao.Text == "Copiar detalhes" || btnAcao.Text == "Copiado!")
        {
            try { Clipboard.SetText(log.ToString()); btnAcao.Text = "Copiado!"; }
            catch { }
        }
        else Iniciar();
    }

    public void Iniciar()
    {
        trabalhando = true;
        btnAcao.Visible = false;
        btnFechar.Enabled = false;
        barra.Visible = true;
        barra.Style = ProgressBarStyle.Marquee;
        // Instalar blocks on the download, on sleeps and on process waits, so it runs off the UI
        // thread; as a background thread it doesn't keep the process alive.
        Thread t = new Thread(Instalar);
        t.IsBackground = true;
        t.Start();
    }

    // Roda fora da tela, num tempo proprio. Nao pode mexer nos botoes daqui.
    public void Instalar()
    {
        // These three values collect the outcome and are handed to the UI in a single BeginInvoke
        // at the end.
        bool ok = false;
        string titulo = "";
        string msg = "";

        try
        {
            Directory.CreateDirectory(pasta);
            string exeBaixado = Path.Combine(pasta, "AllerelSuporteRemoto64.exe");
            Registrar("Windows: " + Environment.OSVersion.VersionString + " / 64 bits");

            // 1) baixa o suporte da Allerel
            Status("Baixando o Suporte Remoto...", "Aguarde, isso leva alguns segundos.");
            // This forces TLS 1.2 for the download; the setting applies to the whole process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            byte[] conteudo;
            try
            {
                // nunca reaproveita um exe antigo que ja estava na pasta.
                if (File.Exists(exeBaixado)) File.Delete(exeBaixado);
                // The whole file stays in memory in conteudo, and Mesmo_conteudo later uses it as
                // the reference copy.
                using (WebClient cliente = new WebClient()) conteudo = cliente.DownloadData(URL_AGENTE);
                File.WriteAllBytes(exeBaixado, conteudo);
            }
            catch (Exception ex)
            {
                Registrar("Download: " + ex.Message);
                // Any download or write error becomes this user-facing Falha; the technical
                // message only goes to the log.
                throw new Falha("Não foi possível baixar o Suporte Remoto",
                    "Confira a internet deste computador. Se tiver firewall ou proxy, libere o endereço " +
                    "www.suporte-remoto.example na porta 4430.");
            }

            Thread.Sleep(1500);   // o antivirus as vezes segura o arquivo por um instante
            // A missing file, or one under 500000 bytes, is treated as blocked by antivirus.
            if (!File.Exists(exeBaixado) || new FileInfo(exeBaixado).Length < 500000L)
            {
                Registrar("Arquivo sumiu ou incompleto depois do download");
                throw new Falha("O antivírus bloqueou o Suporte Remoto",
                    "Libere o arquivo na quarentena do antivírus (AllerelSuporteRemoto64.exe) e abra este instalador de novo.");
            }

            // 2) instala o servico
            Status("Instalando...", "Instalando o serviço do Suporte Remoto neste computador.");
            string saida = "";
            int codigo = 0;

            // segura o arquivo (so leitura compartilhada) ate o fim da instalacao,
            // para ninguem trocar ou alterar o exe entre a conferencia e a execucao.
            FileStream trava;
            // FileShare.Read lets the process loader read the file but refuses writers while this
            // handle is open, and the handle stays open through the comparison and the process
            // run.
            try { trava = new FileStream(exeBaixado, FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch (Exception ex)
            {
                Registrar("Abrir arquivo baixado: " + ex.Message);
                throw new Falha("O antivírus bloqueou o Suporte Remoto",
                    "Libere o arquivo na quarentena do antivírus (AllerelSuporteRemoto64.exe) e abra este instalador de novo.");
            }

            using (trava)
            {
            // The file on disk is compared with the bytes downloaded into memory, so any change
            // after the write stops the install.
            if (!Mesmo_conteudo(trava, conteudo))
            {
                Registrar("Arquivo diferente do que foi baixado");
                throw new Falha("O antivírus bloqueou o Suporte Remoto",
                    "Libere o arquivo na quarentena do antivírus (AllerelSuporteRemoto64.exe) e abra este instalador de novo.");
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exeBaixado, "-fullinstall");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.WorkingDirectory = pasta;
                using (Process proc = Process.Start(psi))
                {
                    // Both pipes are read asynchronously before the wait, so the child can't stall
                    // on a full output buffer while this thread waits for it to exit.
                    Task<string> lerErro = proc.StandardError.ReadToEndAsync();
                    Task<string> lerSaida = proc.StandardOutput.ReadToEndAsync();
                    // After 180 seconds the process is killed and the flow goes on; whether the
                    // install worked is decided later by the service check.
                    if (!proc.WaitForExit(180 * 1000))
                    {
                        try { proc.Kill(); proc.WaitForExit(); } catch { }
                        Registrar("Instalação passou de 3 minutos");
                    }
                    // um processo filho pode segurar a saida aberta depois do fim: espera por ela so um pouco
                    saida = lerSaida.Wait(5000) ? lerSaida.Result : "";
                    saida += lerErro.Wait(5000) ? lerErro.Result : "";
                    codigo = proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Registrar("Executar: " + ex.Message);
                throw new Falha("O Windows ou o antivírus não deixou executar",
                    "Libere o Suporte Remoto no antivírus (quarentena) e abra este instalador de novo.\r\nDetalhe: " + ex.Message);
            }
            }
            // The exit code and output are only logged; success is judged by the service state,
            // not by the code.
            Registrar("Saída (" + codigo + "): " + saida.Trim());

            // 3) confere se o servico realmente ficou ligado
            Status("Conferindo...", "Verificando se o Suporte Remoto ficou ligado.");
            string instalado = "";
            // The check runs once a second, up to 30 times, and stops early once the service is
            // running; if it never runs, instalado keeps the last name seen, which may belong to a
            // stopped service.
            for (int i = 1; i <= 30; i++)      // ate 30 segundos
            {
                instalado = Servico_instalado();
                if (instalado != "" && Servico_rodando(instalado)) break;
                Thread.Sleep(1000);
            }
            if (instalado == "")
                throw new Falha("A instalação não terminou",
                    "O serviço do Suporte Remoto não foi criado. Normalmente é o antivírus: libere o Suporte Remoto e tente de novo.");

            // A stopped service gets one manual start with a 20-second wait; a failure is only
            // logged, and the check below makes the final call.
            if (!Servico_rodando(instalado))
            {
                // esta parado - tenta ligar na mao
                try
                {
                    using (ServiceController sc = new ServiceController(instalado))
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                }
                catch (Exception ex) { Registrar("Iniciar serviço: " + ex.Message); }
            }

            if (!Servico_rodando(instalado))
                throw new Falha("O Suporte Remoto foi instalado, mas não ligou",
                    "Reinicie o computador. Se continuar, fale com a Allerel Sistemas.");

            // 4) limpa o que sobrou
            try { File.Delete(exeBaixado); } catch { }
            ok = true;
            titulo = "Pronto! Suporte Remoto instalado";
            msg = "A Allerel Sistemas já pode atender este computador. Pode fechar esta janela.";
        }
        catch (Falha falha)
        {
            // Falha messages are already meant for the user and are shown as they are.
            titulo = falha.Titulo;
            msg = falha.Message;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions log the full ToString, with the stack trace, but show only
            // their Message.
            Registrar("Erro: " + ex.ToString());
            titulo = "Não foi possível instalar";
            msg = ex.Message;
        }

        Registrar(ok ? "OK" : "FALHOU: " + titulo);
        // The log is written on success and on failure; an error while writing it is ignored.
        try { File.WriteAllText(Path.Combine(pasta, "instalacao.log"), log.ToString()); } catch { }

        // Every UI change from the worker goes through BeginInvoke onto the UI thread.
        this.BeginInvoke((MethodInvoker)delegate
        {
            trabalhando = false;
            Mostrar_fim(ok, titulo, msg, ok ? "" : "Copiar detalhes");
            if (ok && Modo_auto())
            {
                // A Windows Forms timer ticks on the UI thread. trabalhando is already false here,
                // so the Close 4 seconds after success is not cancelled.
                System.Windows.Forms.Timer relogio = new System.Windows.Forms.Timer();
                relogio.Interval = 4000;
                relogio.Tick += delegate
                {
                    relogio.Stop();
                    Close();
                };
                relogio.Start();
            }
        });
    }

    // ----------------- ajudantes -----------------

    public class Falha : Exception
    {
        public readonly string Titulo;
        /// <summary>
        /// Message holds the explanation shown in lblStatus; Titulo holds the heading shown in
        /// lblTitulo.
        /// </summary>
        public Falha(string titulo, string mensagem) : base(mensagem) { Titulo = titulo; }
    }

    /// <summary>
    /// The outer loop in Servico_instalado runs over the installed services, so the first match in
    /// GetServices order wins, not the first name in this array.
    /// </summary>
    static readonly string[] SERVICOS = new string[] { "AllerelSuporteRemoto", "Mesh Agent" };

    private static bool Mesmo_conteudo(Stream arquivo, byte[] esperado)
    {
        // A length mismatch fails before any read. For example, a 100000-byte file reads as 81920
        // bytes and then 18080, pos reaches 100000, and the method returns true.
        if (arquivo.Length != esperado.Length) return false;
        byte[] buffer = new byte[81920];
        long pos = 0;
        int lidos;
        while ((lidos = arquivo.Read(buffer, 0, buffer.Length)) > 0)
        {
            // This stops the comparison if the stream yields more bytes than expected, before
            // esperado could be indexed past its end.
            if (pos + lidos > esperado.Length) return false;
            for (int i = 0; i < lidos; i++)
                if (buffer[i] != esperado[pos + i]) return false;
            pos += lidos;
        }
        // If the reads stop short of the expected length, the result is false.
        return pos == esperado.Length;
    }

    public static bool Modo_auto()
    {
        // The first argument is the exe path. An argument must equal /auto as a whole, ignoring
        // case, so "/AUTO" matches.
        foreach (string a in Environment.GetCommandLineArgs())
            if (string.Equals(a, "/auto", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Returns the service's own name casing, or "" when no listed service exists; callers test for
    /// "" rather than null.
    /// </summary>
    public static string Servico_instalado()
    {
        foreach (ServiceController sc in ServiceController.GetServices())
            for (int i = 0; i < SERVICOS.Length; i++)
                if (string.Equals(sc.ServiceName, SERVICOS[i], StringComparison.OrdinalIgnoreCase))
                    return sc.ServiceName;
        return "";
    }

    public static bool Servico_rodando(string nome)
    {
        // Any exception, such as a missing service or denied access, counts as not running.
        try { using (ServiceController sc = new ServiceController(nome)) return sc.Status == ServiceControllerStatus.Running; }
        catch { return false; }
    }

    public void Registrar(string texto)
    {
        // Each line gets a local HH:mm:ss timestamp; appends happen under a lock on the builder.
        lock (log) log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " " + texto);
    }

    public void Status(string titulo, string texto)
    {
        Registrar(titulo);
        // BeginInvoke queues the update and returns at once, so the worker goes on; queued updates
        // run in order before the final result.
        this.BeginInvoke((MethodInvoker)delegate
        {
            lblTitulo.Text = titulo;
            lblTitulo.ForeColor = Color.Black;
            lblStatus.Text = texto;
        });
    }

    /// <summary>
    /// Must run on the UI thread: Ao_abrir calls it directly and Instalar calls it through
    /// BeginInvoke. An empty botao hides the action button.
    /// </summary>
    public void Mostrar_fim(bool ok, string titulo, string texto, string botao)
    {
        barra.Visible = false;
        lblTitulo.Text = titulo;
        lblTitulo.ForeColor = ok ? Color.FromArgb(46, 125, 50) : Color.FromArgb(198, 40, 40);
        lblStatus.Text = texto;
        btnFechar.Enabled = true;
        btnAcao.Text = botao;
        btnAcao.Visible = (botao != "");
    }
}
