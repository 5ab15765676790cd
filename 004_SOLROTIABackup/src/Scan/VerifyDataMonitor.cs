/*
 * Deletes duplicate principle file records from the local table and collects their IDs. If any
 * were deleted and the scan was not cancelled, it sends those IDs to the maintenance service,
 * using the machine storage name and password as credentials. It returns the number of deleted
 * records.
 */
using System.Collections.Generic;
using SOLROTIA.Logging;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Common;
using SOLROTIA.Config;

namespace SOLROTIA.Backup.Scan
{
    public class VerifyDataMonitor : BackupSetMonitor
    {
        public VerifyDataMonitor(Pauser p, OperationCanceller oc)
            : base(p, oc)
        {
        }

        public override int Scan()
        {
            LANVADEXLogger.Debug(LogKey.BackupSetMonitorService, "Verifying that we don't have duplicate records.");
            List<System.Guid> fileIds = ClientSourceFilesHelper.DeleteDuplicatePrincipleFiles(Canceller);
            // If cancellation happens after the local deletion, this returns 0 and the deleted IDs
            // are not uploaded.
            if (IsCancellationPending)
                return 0;

            if (fileIds.Count > 0)
            {
                LANVADEXLogger.Debug(LogKey.BackupSetMonitorService, "Uploading deleted duplicate records.");
                using (MaintenanceProxyWrapper mp = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                    mp.DeleteSourceFiles(fileIds.ToArray());
            }

            return fileIds.Count;
        }
    }
}
