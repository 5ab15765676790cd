using System;

namespace SOLROTIA.ControlServer.Bindings {
    /// <summary>
    /// Defines the binding parameters for all communication
    /// between the desktop client and backup service
    /// </summary>
    internal class BackupBinding : BaseBinding {
        /// <summary>
        /// Initializes a new instance of the BackupBinding class.
        /// </summary>
        public BackupBinding() {
            // Both limits are 2 MB (2 × 1024 × 1024 = 2097152 bytes), so a larger reply or array
            // is rejected.
            MaxReceivedMessageSize = 2097152;
            ReaderQuotas.MaxArrayLength = 2097152;
            SendTimeout = new TimeSpan(0, 3, 0);
        }
    }
} 
