namespace SOLROTIA.LocalServer
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The update local service host.
    /// </summary>
    public class UpdateServiceLocalServiceHost : ServiceHost 
    {
        /// <summary>
        /// The local service instance so we can call methods from these Handlers
        /// </summary>
        static UpdateServiceLocalService localService = new UpdateServiceLocalService();

        // Pass through to singleton service instance.
        /// <summary>
        /// Gets or sets the is update available handler.
        /// </summary>
        public Func<bool> IsUpdateAvailableHandler
        {
            // Both getters are private, so outside code can set the handlers but not read them
            // back. The values live on the static service, so they are shared across host
            // instances and survive disposing a host.
            private get
            {
                return localService.IsUpdateAvailableHandler;
            }
            set
            {
                localService.IsUpdateAvailableHandler = value;
            }
        }

        /// <summary>
        /// Gets or sets the report client state handler.
        /// </summary>
        public Action<int> ReportClientStateHandler
        {
            private get
            {
                return localService.ReportClientStateHandler;
            }
            set
            {
                localService.ReportClientStateHandler = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateServiceLocalServiceHost"/> class.
        /// </summary>
        public UpdateServiceLocalServiceHost() 
            : base(localService, new Uri(UpdateServiceLocalService.BaseAddress))
        {
            // The static instance passed to base relies on UpdateServiceLocalService being
            // InstanceContextMode.Single.
            this.AddServiceEndpoint(typeof(IUpdateServiceLocalService), new NetNamedPipeBinding(), UpdateServiceLocalService.BaseAddress);
        }
    }
}
