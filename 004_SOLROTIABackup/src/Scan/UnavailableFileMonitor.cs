/*
 * Marks files available or unavailable according to which drives are connected, and returns how
 * many file records were changed. It gathers the volume serial numbers of the connected drives,
 * updates the stored drive states, then runs two file steps through ClientSourceFilesHelper.
 * Between stages it checks for cancellation and waits while paused, so a cancelled scan returns
 * the partial count.
 */
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Shared;
using SOLROTIA.Database.Backup;

namespace SOLROTIA.Backup.Scan
{
    public class UnavailableFileMonitor : BackupSetMonitor
    {
        public UnavailableFileMonitor(Pauser p, OperationCanceller oc)
            : base(p, oc)
        {
        }

        public override int Scan()
        {
            int c = 0;

            // build a list of drives that are connected
            List<string> availDrives = new List<string>();
            // The volume serial numbers identify the connected drives to
            // DriveList.UpdateDriveState.
            foreach (LifeboatDrive ld in LocalMachine.LifeboatDrives)
                availDrives.Add(ld.VolumeSerialNumber);

            // Cancelling here returns 0, because no file records have been changed yet.
            if (IsCancellationPending)
                return c;

            monitorPauser.CheckWait();

            // update the state of the drives
            LANVADEXLogger.Debug(LogKey.BackupSetMonitorService, "Update drive states");
            DriveList.UpdateDriveState(availDrives.ToArray(), Canceller);

            if (IsCancellationPending)
                return c;

            monitorPauser.CheckWait();

            // step 1: set existing unavailable files to available
            LANVADEXLogger.Debug(LogKey.BackupSetMonitorService, "Set available files as available");
            // Each helper returns a count that is added to c. For example, 3 files made available
            // plus 2 made unavailable returns 5.
            c += ClientSourceFilesHelper.SetAvailableFilesAsAvailable(Canceller);

            if (IsCancellationPending)
                return c;

            monitorPauser.CheckWait();

            // step 2: set existing available files to unavailable
            LANVADEXLogger.Debug(LogKey.BackupSetMonitorService, "Set unavailable files as unavailable");
            c += ClientSourceFilesHelper.SetUnavailableFilesAsUnavailable(Canceller);

            return c;
        }
    }
}
