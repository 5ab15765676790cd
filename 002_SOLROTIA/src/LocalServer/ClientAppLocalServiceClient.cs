namespace SOLROTIA.LocalServer
{
    using System.Collections.Generic;
    using System.ServiceModel;

    public class ClientAppLocalServiceClient : NamedPipeClient<IClientAppLocalService>
    {
        /// <summary>
        /// Private, so all use goes through the static helpers, each of which opens and disposes
        /// its own connection. The address must match ClientAppLocalService.BaseAddress.
        /// </summary>
        private ClientAppLocalServiceClient() :
            base("net.pipe://localhost/ClientAppLocalService")
        {
        }

        /// <summary>
        /// Displays the Client App's window.
        /// </summary>
        /// <returns>Returns true if successful or false if unsuccessful because the other app isn't running</returns>
        public static bool ShowClientAppWindow()
        {
            using(ClientAppLocalServiceClient localService = new ClientAppLocalServiceClient())
            {
                // Only the call is guarded. EndpointNotFoundException means no host is listening.
                // A host with no handler set replies with a FaultException, which is not caught
                // and reaches the caller.
                localService.OpenChannel();

                try
                {
                    localService.Channel.ShowWindow();
                    return true;
                }
                catch(EndpointNotFoundException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Notify the ClientApp that the collection of paths has changed it's list of backup items.
        /// </summary>
        /// <param name="paths"></param>
        /// <returns>Returns true if successful or false if unsuccessful because the other app isn't running</returns>
        public static bool OnBackupItemsChanged(IEnumerable<string> paths)
        {
            using(ClientAppLocalServiceClient localService = new ClientAppLocalServiceClient())
            {
                localService.OpenChannel();

                try
                {
                    // Same handling as ShowClientAppWindow: only EndpointNotFoundException turns
                    // into false.
                    localService.Channel.OnBackupItemsChanged(paths);
                    return true;
                }
                catch(EndpointNotFoundException)
                {
                    return false;
                }
            }
        }
    }
}
