/*
 * Exposes the stored registration settings as a process-wide singleton. The static constructor
 * builds the single instance once, reading the settings file through ConfigurationVPO and copying
 * its values into read-only properties. Settings saved later by Registration are not picked up by
 * this instance.
 */
using System;

namespace SOLROTIA.Config
{
    public class CurrentConfig
    {
        private static CurrentConfig _instance;

        private CurrentConfig()
        {
            ConfigurationVPO configurationVpo = new ConfigurationVPO(Config.AppDataDirectory.Path);

            ControlServerName = configurationVpo.ControlServerName;
            MachineStorageName = configurationVpo.MachineStorageName;
            MachinePassword = configurationVpo.MachinePassword;
            CryptoData = configurationVpo.CryptoData;
        }

        static CurrentConfig()
        {
            _instance = new CurrentConfig();
        }
        public string ControlServerName { get; private set; }

        public Guid MachineStorageName { get; private set; }
        public string MachinePassword { get; private set; }
        public byte[][] CryptoData { get; private set; }

        /// <summary>
        /// Unlike the other properties, this reads the settings file's creation time from disk on
        /// every access.
        /// </summary>
        public DateTime Created
        {
            get
            {
                return Config.ConfigurationVPO.CreatedDate(Config.AppDataDirectory.Path);
            }
        }

        public static CurrentConfig Instance
        {
            get { return _instance; }
        }
    }
}
