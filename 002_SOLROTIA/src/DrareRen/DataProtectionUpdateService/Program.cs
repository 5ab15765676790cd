using System.ServiceProcess;

namespace DrareRen.DataProtectionUpdateService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new DataProtectionUpdateService() };
            // Hosts one service; Run blocks until the service control manager stops it.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
