namespace SOLROTIA.LocalServer.SOLROTIA
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    using global::SOLROTIA.Common.DataTypes;
    using global::SOLROTIA.Common.DataTypes.FileExplorerDataModel;

    /// <summary>
    /// The application service host.
    /// </summary>
    public class SOLROTIALocalServiceHost : ServiceHost
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SOLROTIALocalServiceHost"/> class.
        /// </summary>
        public SOLROTIALocalServiceHost()
            : base(localService, new Uri(@"net.pipe://localhost/SOLROTIALocalService"))
        {
            // The base constructor gets the static localService, so every SOLROTIALocalServiceHost
            // shares one service object. WCF accepts such an instance only when the service class
            // is marked InstanceContextMode.Single. net.pipe endpoints take callers on the same
            // machine only, and this address must match the one SOLROTIALocalServiceClient connects to.
            this.AddServiceEndpoint(typeof(IDPSLocalService), new NetNamedPipeBinding(), @"net.pipe://localhost/SOLROTIALocalService");
        }

        /// <summary>
        /// The local service instance so we can call methods from these Handlers
        /// </summary>
        static SOLROTIALocalService localService = new SOLROTIALocalService();

        // Pass through to singleton service instance.
        /// <summary>
        /// Gets or sets the get backup status handler.
        /// </summary>
        public Func<SimpleBackupStats> GetBackupStatusHandler 
        { 
            get {
                    // Each handler property here stores into the shared static service, not into
                    // this host. A value set through one host is therefore seen by every host and
                    // outlives it.
                    return localService.GetBackupStatusHandler;
                }
            set {
                    localService.GetBackupStatusHandler = value;
                } 
        }

        /// <summary>
        /// Gets or sets the signal scanner handler.
        /// </summary>
        public Action<bool> SignalScannerHandler
        { 
            get {
                    return localService.SignalScannerHandler;
                }
            set {
                    localService.SignalScannerHandler = value;
                } 
        }

        /// <summary>
        /// Gets or sets the get unprotected file count handler.
        /// </summary>
        public Func<string, string, int> GetUnprotectedFileCountHandler
        { 
            get {
                    return localService.GetUnprotectedFileCountHandler;
                }
            set {
                    localService.GetUnprotectedFileCountHandler = value;
                } 
        }

        /// <summary>
        /// Gets or sets the get protected file count handler.
        /// </summary>
        public Func<string, string, int> GetProtectedFileCountHandler
        { 
            get {
                    return localService.GetProtectedFileCountHandler;
                }
            set {
                    localService.GetProtectedFileCountHandler = value;
                } 
        }

        /// <summary>
        /// Gets or sets the get unprotectable file count handler.
        /// </summary>
        public Func<string, string, int> GetUnprotectableFileCountHandler
        { 
            get {
                    return localService.GetUnprotectableFileCountHandler;
                }
            set {
                    localService.GetUnprotectableFileCountHandler = value;
                } 
        }

        /// <summary>
        /// Gets or sets the get total file count handler.
        /// </summary>
        public Func<string, string, int> GetTotalFileCountHandler
        { 
            get {
                    return localService.GetTotalFileCountHandler;
                }
            set {
                    localService.GetTotalFileCountHandler = value;
                } 
        }

        /// <summary>
        /// Gets or sets the get protected states handler.
        /// </summary>
        public Func<IEnumerable<string>, List<FileData>> GetProtectedStatesHandler
        { 
            get {
                    return localService.GetProtectedStatesHandler;
                }
            set {
                    localService.GetProtectedStatesHandler = value;
                } 
        }

        /// <summary>
        /// The set bandwidth limits handler.
        /// </summary>
        public Action<int, int> SetBandwidthLimitsHandler { 

            get { return localService.SetBandwidthLimitsHandler; }

            set { localService.SetBandwidthLimitsHandler = value; }
        }
    }
}
