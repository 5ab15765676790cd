using System.ServiceProcess;

namespace DataProtectionService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks until all listed services stop, and works only when the
            // control manager launches the process.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new DataProtectionService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
