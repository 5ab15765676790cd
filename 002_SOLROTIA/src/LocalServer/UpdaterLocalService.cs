namespace SOLROTIA.LocalServer
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The updater local service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AddressFilterMode = AddressFilterMode.Any)]
    class UpdaterLocalService : IUpdaterLocalService
    {
        /// <summary>
        /// The host and the client both build their endpoint from this one constant.
        /// </summary>
        public const string BaseAddress = @"net.pipe://localhost/UpdaterLocalService";

        public Func<bool> IsUpdateCompleteHandler;

        #region Public Methods and Operators

        /// <summary>
        /// The is service status update complete.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        /// <exception cref="FaultException">
        /// </exception>
        public bool IsUpdateComplete()
        {
            // With no handler set, the call raises a FaultException. The client maps only
            // EndpointNotFoundException to false, so this fault reaches its caller.
            if (this.IsUpdateCompleteHandler != null)
            {
                return this.IsUpdateCompleteHandler.Invoke();
            }

            throw new FaultException("No ShowWindowHandler.");
        }

        #endregion
    }
}
