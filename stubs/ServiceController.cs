// Substituto do gerenciador de servicos do Windows, para rodar fora do Windows.
// Cada servico registrado e um arquivo na pasta "Servicos" da pasta temporaria:
// o nome do arquivo e o nome do servico, o texto e a situacao (Running, Stopped).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// Status is read from the file on every access here, whereas the Windows class caches it until
    /// Refresh is called.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private static string Pasta()
        {
            return Path.Combine(Path.GetTempPath(), "Servicos");
        }

        private string Arquivo()
        {
            return Path.Combine(Pasta(), ServiceName);
        }

        public ServiceController(string nome)
        {
            ServiceName = nome;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(Arquivo()))
                    throw new InvalidOperationException("Serviço " + ServiceName + " não existe.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(Arquivo()).Trim());
            }
        }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> lista = new List<ServiceController>();
            if (Directory.Exists(Pasta()))
                foreach (string arquivo in Directory.GetFiles(Pasta()))
                    lista.Add(new ServiceController(Path.GetFileName(arquivo)));
            return lista.ToArray();
        }

        public void Start()
        {
            // A service that is already running is left as it is here, whereas the Windows class
            // throws InvalidOperationException.
            if (Status != ServiceControllerStatus.Running)
                File.WriteAllText(Arquivo(), ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desejado, TimeSpan tempo)
        {
            DateTime limite = DateTime.Now + tempo;
            while (Status != desejado)
            {
                if (DateTime.Now > limite) throw new TimeoutException("Serviço " + ServiceName + " não chegou a " + desejado + ".");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
