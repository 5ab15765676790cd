using System;
using SOLROTIA.Config;

namespace SOLROTIA.ControlServer.ProxyWrapper {
    public static class ProxyHelper {
        /// <summary>
        /// Gets the address to the Backup service
        /// </summary>
        public static string BackupAddress {
            get { return GetAddress("BackupService", "backup.svc"); }
        }

        /// <summary>
        /// Gets the address to the Maintenance service
        /// </summary>
        public static string MaintenanceAddress {
            get { return GetAddress("MaintenanceService", "maintenance.svc"); }
        }

        /// <summary>
        /// Gets the address to the Profile service
        /// </summary>
        public static string ProfileAddress {
            get { return GetAddress("ProfileService", "profile.svc"); }
        }

        /// <summary>
        /// Gets the address to the Restore service
        /// </summary>
        public static string RestoreAddress {
            get { return GetAddress("RestoreService", "restore.svc"); }
        }

        /// <summary>
        /// Gets the address to the Statistics service
        /// </summary>
        public static string StatsAddress {
            // File names are sent with the casing written here, so Stats.svc stays capitalised
            // unlike backup.svc.
            get { return GetAddress("StatisticsService", "Stats.svc"); }
        }

        /// <summary>
        /// Gets the address to the Autoupdate service
        /// </summary>
        public static string AutoUpdateAddress {
            get { return GetAddress("UpdateService", "autoupdate.svc"); }
        }

        /// <summary>
        /// Gets the address to the Messaging service
        /// </summary>
        public static string MessagingAddress {
            get { return GetAddress("MessagingService", "Messaging.svc"); }
        }

        /// <summary>
        /// Gets the address to the SpeedTest service
        /// </summary>
        public static string SpeedTestAddress {
            get { return GetAddress("SpeedTestService", "SpeedTest.svc"); }
        }

        /// <summary>
        /// Gets the address to the client log service
        /// </summary>
        public static string ClientLogsAddress {
            get { return GetAddress("LogService", "ClientLogs.svc"); }
        }

        /// <summary>
        /// The control server (host[:port]) the setup step registers with, before this machine has
        /// a registration
        /// </summary>
        public static string ControlServerName { get; set; }

        /// <summary>
        /// Gets the Host for url addresses
        /// </summary>
        private static string Host {
            get {
                // Every service address is built on this one host, so changing it moves all of
                // them together: the control server named in this machine's registration.
                return ControlServerName ?? CurrentConfig.Instance.ControlServerName;
            }
        }

        /// <summary>
        /// Gets the url address to the service specified
        /// </summary>
        /// <param name="virtualDirectory">The virtual directory of the service</param>
        /// <param name="service">The name of the service</param>
        /// <returns>The url address of the service specified</returns>
        private static string GetAddress(string virtualDirectory, string service) {
            return String.Format("http://{0}/{1}/{2}", Host, virtualDirectory, service);
        }
    }
}
