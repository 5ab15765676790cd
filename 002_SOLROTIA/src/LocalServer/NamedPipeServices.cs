namespace SOLROTIA.LocalServer
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    /// <summary>
    /// Implements the IClientAppLocalService interface - this is the service used to show the Client App's window by another app
    /// running on the same machine, e.g. DLBEXPLORE Shell Extension.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AddressFilterMode = AddressFilterMode.Any)]
    internal class ClientAppLocalService : IClientAppLocalService
    {
        /// <summary>
        /// Must equal the address in ClientAppLocalServiceClient's constructor, or clients find no
        /// endpoint.
        /// </summary>
        public const string BaseAddress = "net.pipe://localhost/ClientAppLocalService";

        public Action ShowWindowHandler;
        public EventHandler<BackupItemsChangedEventArgs> BackupItemsChangedHandler;
        
        public void ShowWindow()
        {
            // With no handler set, the client gets a FaultException rather than a silent success.
            if(this.ShowWindowHandler != null)
                this.ShowWindowHandler();
            else
                throw new FaultException("No ShowWindowHandler.");
        }

        public void OnBackupItemsChanged(IEnumerable<string> paths)
        {
            // The handler receives this service as sender, with the paths passed through
            // unchanged.
            if(this.BackupItemsChangedHandler != null)
                this.BackupItemsChangedHandler(this, new BackupItemsChangedEventArgs { Paths = paths });
            else
                throw new FaultException("No BackupItemsChangedHandler.");
        }
    }

    public class BackupItemsChangedEventArgs : EventArgs
    {
        public IEnumerable<string> Paths { get; set; }
    }
}
