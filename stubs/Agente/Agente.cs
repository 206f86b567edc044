// Substituto do agente de suporte remoto (o programa que o instalador baixa), para rodar fora do Windows.
// Com -fullinstall registra o servico no substituto do gerenciador de servicos (stubs/ServiceController.cs),
// ja ligado, e diz o que fez na saida. Com AGENTE_SEGURA_SAIDA (segundos) deixa um processo filho
// com a saida aberta esse tempo, como um agente que deixa outro programa herdar a saida dele.
using System;
using System.Diagnostics;
using System.IO;

public static class Agente
{
    public static int Main(string[] args)
    {
        if (Array.IndexOf(args, "-fullinstall") < 0)
        {
            Console.Error.WriteLine("Uso: Agente -fullinstall");
            return 1;
        }
        string pasta = Path.Combine(Path.GetTempPath(), "Servicos");
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "AllerelSuporteRemoto"), "Running");
        Console.WriteLine("Serviço AllerelSuporteRemoto instalado e ligado.");
        string segundos = Environment.GetEnvironmentVariable("AGENTE_SEGURA_SAIDA");
        if (segundos != null) Process.Start(new ProcessStartInfo("sleep", segundos) { UseShellExecute = false });
        return 0;
    }
}
