namespace SOLROTIA.LocalServer 
{
    using System.ServiceModel;

    /// <summary>
    /// The client.
    /// </summary>
    public class UpdateServiceLocalServiceClient : NamedPipeClient<IUpdateServiceLocalService>
    {
        #region Constructors and Destructors

        /// <summary>
        /// Prevents a default instance of the <see cref="UpdateServiceLocalServiceClient"/> class from being created.
        /// </summary>
        UpdateServiceLocalServiceClient() 
            : base(UpdateServiceLocalService.BaseAddress)
        {
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Checks whether or not an update is available.  Returns false if the
        /// queried service cannot be reached.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool IsUpdateAvailable()
        {
            using (var client = new UpdateServiceLocalServiceClient())
            {
                client.OpenChannel();
                // OpenChannel is outside the try, and only EndpointNotFoundException is caught.
                // Faults, such as a missing handler on the service, reach the caller.
                try
                {
                    var result = client.Channel.IsUpdateAvailable();
                    
                    return result;
                }
                catch (EndpointNotFoundException)
                {
                    // A service that is not running reads as no update available.
                    return false;
                }
            }
        }
        #endregion
    }
}
