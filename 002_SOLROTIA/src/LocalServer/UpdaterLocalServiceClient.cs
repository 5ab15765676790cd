namespace SOLROTIA.LocalServer
{
    using System.ServiceModel;

    /// <summary>
    /// The client.
    /// </summary>
    public class UpdaterLocalServiceClient : NamedPipeClient<IUpdaterLocalService>
    {
        #region Constructors and Destructors

        /// <summary>
        /// Prevents a default instance of the <see cref="UpdaterLocalServiceClient"/> class from being created.
        /// </summary>
        private UpdaterLocalServiceClient() 
            : base(UpdaterLocalService.BaseAddress)
        {
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Checks whether or not the service is ready.  Returns false if the
        /// queried service cannot be reached.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool IsUpdateComplete()
        {
            using (var client = new UpdaterLocalServiceClient())
            {
                client.OpenChannel();
                // Only EndpointNotFoundException, meaning nothing listens on the pipe, turns into
                // false. Faults, timeouts and errors from OpenChannel above all go to the caller.
                try
                {
                    var result = client.Channel.IsUpdateComplete();
                    
                    return result;
                }
                catch (EndpointNotFoundException)
                {
                    // So false can mean either that the update is not complete or that the updater
                    // is not running.
                    return false;
                }
            }
        }

        #endregion
    }
}
