namespace SOLROTIA.LocalServer 
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The updater local service host.
    /// </summary>
    public class UpdaterLocalServiceHost : ServiceHost
    {
        /// <summary>
        /// The local service instance so we can call methods from these Handlers
        /// </summary>
        static UpdaterLocalService localService = new UpdaterLocalService();

        // Pass through to singleton service instance.
        /// <summary>
        /// Gets or sets the is updater service ready handler.
        /// </summary>
        public Func<bool> IsUpdateCompleteHandler
        {
            // The getter is private, so outside code can only assign the handler. The value is
            // stored on the static service and shared by every host instance.
            private get
            {
                return localService.IsUpdateCompleteHandler;
            }
            set
            {
                localService.IsUpdateCompleteHandler = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdaterLocalServiceHost"/> class.
        /// </summary>
        public UpdaterLocalServiceHost() 
            : base(localService, new Uri(UpdaterLocalService.BaseAddress))
        {
            // Passing the static instance to base works because UpdaterLocalService is marked
            // InstanceContextMode.Single.
            this.AddServiceEndpoint(typeof(IUpdaterLocalService), new NetNamedPipeBinding(), UpdaterLocalService.BaseAddress);
        }
    }
}
