namespace SOLROTIA.LocalServer
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The update local service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AddressFilterMode = AddressFilterMode.Any)]
    class UpdateServiceLocalService : IUpdateServiceLocalService
    {
        /// <summary>
        /// AddressFilterMode.Any lets the service accept messages whatever To address they carry.
        /// The host and the client both use BaseAddress.
        /// </summary>
        public const string BaseAddress = @"net.pipe://localhost/UpdateServiceLocalService";

        public Func<bool> IsUpdateAvailableHandler;
        public Action<int> ReportClientStateHandler;

        #region Public Methods and Operators

        /// <summary>
        /// The is update available.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        /// <exception cref="FaultException">
        /// </exception>
        public bool IsUpdateAvailable()
        {
            if (this.IsUpdateAvailableHandler != null)
            {
                return this.IsUpdateAvailableHandler.Invoke();
            }

            throw new FaultException("No IsUpdateAvailableHandler.");
        }

        /// <summary>
        /// Reports the client state.
        /// </summary>
        /// <param name="state">
        /// The client state.
        /// </param>
        /// <exception cref="FaultException">
        /// </exception>
        public void ReportClientState(int state)
        {
            // Both operations fault when their handler has not been set, so the host must assign
            // the handlers before clients call. The state is forwarded as an unchecked int.
            if (this.ReportClientStateHandler != null)
            {
                this.ReportClientStateHandler.Invoke(state);
                return;
            }

            throw new FaultException("No ReportClientStateHandler.");
        }

        #endregion
    }
}
