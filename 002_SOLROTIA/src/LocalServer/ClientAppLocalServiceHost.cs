/*
 * Hosts one shared ClientAppLocalService object on its named-pipe address and lets the owner plug
 * in the callbacks it runs.
 */
using System;
using System.ServiceModel;

namespace SOLROTIA.LocalServer
{
    using System.ServiceModel.Channels;

    public class ClientAppLocalServiceHost : ServiceHost
    {
        /// <summary>
        /// Static, so every host in the process serves the same object, and handlers set through
        /// any host replace those that all hosts use.
        /// </summary>
        private static ClientAppLocalService localService = new ClientAppLocalService();

        public ClientAppLocalServiceHost()
            : base(localService, new Uri(ClientAppLocalService.BaseAddress))    
        {
            this.AddServiceEndpoint(typeof(IClientAppLocalService), new NetNamedPipeBinding(), ClientAppLocalService.BaseAddress);
        }

        public Action ShowWindowHandler
        {
            // Getters are private; the setters are the only public way in.
            private get
            {
                return localService.ShowWindowHandler;
            }
            set
            {
                localService.ShowWindowHandler = value;
            }
        }

        public EventHandler<BackupItemsChangedEventArgs> BackupItemsChangedHandler
        {
            private get
            {
                return localService.BackupItemsChangedHandler;
            }
            set
            {
                localService.BackupItemsChangedHandler = value;
            }
        }
    }
}
