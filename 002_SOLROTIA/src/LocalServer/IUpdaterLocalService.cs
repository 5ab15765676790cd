namespace SOLROTIA.LocalServer
{
    using System.ServiceModel;

    /// <summary>
    /// The pipe contract of the updater's local service (UpdaterLocalService).
    /// </summary>
    [ServiceContract]
    public interface IUpdaterLocalService
    {
        [OperationContract]
        bool IsUpdateComplete();
    }
}
