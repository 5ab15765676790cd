namespace SOLROTIA.LocalServer
{
    using System.ServiceModel;

    /// <summary>
    /// The pipe contract of the update service's local service (UpdateServiceLocalService).
    /// </summary>
    [ServiceContract]
    public interface IUpdateServiceLocalService
    {
        [OperationContract]
        bool IsUpdateAvailable();
    }
}
