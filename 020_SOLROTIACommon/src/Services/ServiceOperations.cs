using System;
using System.ServiceProcess;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Services
{
    /// <summary>
    /// Commands to the backup service through the service control manager. None of them throws or
    /// waits: some are sent from inside the service itself, whose stop would wait on the caller.
    /// </summary>
    public static class ServiceOperations
    {
        public static bool IsBackupServiceRunning()
        {
            bool running = false;
            Send(service => running = service.Status == ServiceControllerStatus.Running);
            return running;
        }

        public static void StartBackupService()
        {
            Send(service =>
            {
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                }
            });
        }

        public static void StopBackupService()
        {
            Send(service => service.Stop());
        }

        public static void PauseBackupService()
        {
            Send(service => service.ExecuteCommand((int)CustomCommands.CustomCommandTypes.Pause));
        }

        public static void ResumeBackupService()
        {
            Send(service => service.ExecuteCommand((int)CustomCommands.CustomCommandTypes.Resume));
        }

        private static void Send(Action<ServiceController> command)
        {
            try
            {
                using (ServiceController service = new ServiceController(Globals.BackupServiceName))
                {
                    command(service);
                }
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.DataProtectionService, "Unable to command the service " + Globals.BackupServiceName, e);
            }
        }
    }
}
