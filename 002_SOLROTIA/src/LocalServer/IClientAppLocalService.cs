namespace SOLROTIA.LocalServer
{
    using System.Collections.Generic;
    using System.ServiceModel;

    /// <summary>
    /// The pipe contract of the Client App's local service (ClientAppLocalService).
    /// </summary>
    [ServiceContract]
    public interface IClientAppLocalService
    {
        [OperationContract]
        void ShowWindow();

        [OperationContract]
        void OnBackupItemsChanged(IEnumerable<string> paths);
    }
}
