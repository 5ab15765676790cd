using System;


namespace SOLROTIA.Config
{
    /// <summary>
    /// Wraps a ConfigurationVPO.  Thread safe.
    /// </summary>
    public class CurrentConfig
    {
        // ***************************
        public string ControlServerName { get; private set; }
        /// <summary>
        /// Sent as the user name to the update server.
        /// </summary>
        public Guid MachineStorageName { get; private set; }
        public string MachinePassword { get; private set; }
        public byte[][] CryptoData { get; private set; }
        /// <summary>
        /// Read from disk on every access, not cached.
        /// </summary>
        public DateTime Created { get { return SOLROTIA.Config.ConfigurationVPO.CreatedDate(SOLROTIA.Config.AppDataDirectory.Path); } }

        private static CurrentConfig _instance;
        public static CurrentConfig Instance { get { return _instance; } }

	    // ***************************
        static CurrentConfig()
        {
            // Runs once before first use; later changes to the config are not seen. If loading
            // throws, every later use of the class throws TypeInitializationException.
            _instance = new CurrentConfig();
        }
        // ***************************

        private CurrentConfig()
	    {
            ConfigurationVPO Config = new SOLROTIA.Config.ConfigurationVPO(SOLROTIA.Config.AppDataDirectory.Path);
            ControlServerName = Config.ControlServerName;
            MachineStorageName = Config.MachineStorageName;
            MachinePassword = Config.MachinePassword;
            CryptoData = Config.CryptoData;
	    }// ***************************
    }
}
