using System.Collections.Generic;
using System.ServiceModel;
using SOLROTIA.Common;
using SOLROTIA.ControlServer.Bindings;
using BackupProxy = SOLROTIA.ControlServer.BackupService.BackupClient;
using ErasureCounts = SOLROTIA.ControlServer.BackupService.ErasureCodeCount;
using IBackupProxy = SOLROTIA.ControlServer.BackupService.IBackup;
using ServerSourceFile2 = SOLROTIA.ControlServer.BackupService.ServerSourceFile2;
using StorageTarget2 = SOLROTIA.ControlServer.BackupService.StorageTarget2;
using BackupStatusData = SOLROTIA.ControlServer.BackupService.BackupStatusData2;
using FileDecayStatusData = SOLROTIA.ControlServer.BackupService.FileDecayStatusData;

namespace SOLROTIA.ControlServer.ProxyWrapper {
    public class BackupProxyWrapper : ProxyWrapper<BackupProxy, IBackupProxy> {
        public BackupProxyWrapper(Credentials creds)
            : base(GetBackupClient(), creds) {
        }

        /// <summary>
        /// Gets the count of source files whose backup and online storage status
        /// is OK for local storage targets, grouped by erasure code
        /// </summary>
        public ErasureCounts[] GetErasureCodeCounts() {
            // Stays null unless the service call assigns it, so callers must handle a null result.
            ErasureCounts[] counts = null;
            ExecuteServiceCall(() => {
                counts = MyProxy.GetErasureCodeCounts();
            });
            return counts;
        }

        public List<StorageTarget2> GetStorageTargets() {
            // Starts empty, so an unassigned result is an empty list rather than null; AddRange
            // throws if the service reply is null.
            List<StorageTarget2> storageTargets = new List<StorageTarget2>();
            ExecuteServiceCall(() => {
                storageTargets.AddRange(MyProxy.GetStorageTargets());
            });
            return storageTargets;
        }

        /// <summary>
        /// Sends a list of source files to the control server along with 
        /// their source backup states
        /// </summary>
        public void UpdateSourceFiles(List<ServerSourceFile2> sourceFiles) {
            ExecuteServiceCall(() => {
                // A null list throws here, inside the service call, when ToArray runs.
                Proxy.UpdateSourceFiles3(sourceFiles.ToArray());
            });
        }

        /// <summary>
        /// Updates the backup status data and file decay status
        /// data on the control server to reflect the local state
        /// </summary>
        public void UpdateBackupStatus(BackupStatusData backupStatusData, FileDecayStatusData fileDecayStatusData) {
            ExecuteServiceCall(() => {
                Proxy.UpdateBackupStatus2(backupStatusData, fileDecayStatusData);
            });
        }

        /// <summary>
        /// Gets a WCF service reference proxy object to call services
        /// </summary>
        /// <returns>
        /// A reference to the WCF service proxy object
        /// </returns>
        private static BackupProxy GetBackupClient() {
            // Each wrapper gets a new client using the backup binding limits and the fixed backup
            // address.
            return new BackupProxy(new BackupBinding(), new EndpointAddress(ProxyHelper.BackupAddress));
        }
    }
}
