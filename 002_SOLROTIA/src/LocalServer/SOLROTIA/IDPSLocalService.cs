namespace SOLROTIA.LocalServer.SOLROTIA
{
    using System.Collections.Generic;
    using System.ServiceModel;

    using global::SOLROTIA.Common.DataTypes;
    using global::SOLROTIA.Common.DataTypes.FileExplorerDataModel;

    /// <summary>
    /// The pipe contract of the backup service's local service (SOLROTIALocalService), used by the client.
    /// </summary>
    [ServiceContract]
    public interface IDPSLocalService
    {
        [OperationContract]
        SimpleBackupStats GetBackupStatus();

        [OperationContract]
        void SignalScanner(bool pause);

        [OperationContract]
        int GetUnprotectedFileCount(string vsn, string folderPath);

        [OperationContract]
        int GetProtectedFileCount(string vsn, string folderPath);

        [OperationContract]
        int GetUnprotectableFileCount(string vsn, string folderPath);

        [OperationContract]
        int GetTotalFileCount(string vsn, string folderPath);

        [OperationContract]
        List<FileData> GetProtectedStates(IEnumerable<string> fullPaths);
    }
}
