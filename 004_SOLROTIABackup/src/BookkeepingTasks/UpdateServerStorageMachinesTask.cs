/*
 * Pushes storage machines added since the last persisted upload time to the server through a
 * maintenance proxy, on a schedule measured from that time. Run calls GetAndUpdateStorageMachines
 * and stores the run's start time as the new last upload only when that call reports success and
 * no cancellation is pending. A null result from the database query means there is nothing to
 * send, and it counts as success.
 */
using System;
using System.Globalization;
using SOLROTIA.Common;
using SOLROTIA.Common.PersistedStore;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    public class UpdateServerStorageMachinesTask : ScheduledTask
    {
        public override string Name
        {
            get { return "UpdateServerStorageMachinesTask"; }
        }

        public UpdateServerStorageMachinesTask(OperationCanceller oc) : base(oc) { }

        public override DateTime GetNextRun()
        {
            DateTime next = CurrentStore.Instance.LastStorageMachineUpload;
            // MinValue means nothing has been uploaded yet; the calendar's earliest date is used
            // instead, so the next run lands in the past.
            if (next == DateTime.MinValue)
                next = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
            // StorageMachineUpdateInterval is one hour, so a last upload at 14:00 gives a next run
            // of 15:00.
            return next.Add(Globals.StorageMachineUpdateInterval);
        }

        public override bool Run()
        {
            // Captured before the query, so machines added while the run is in progress are picked
            // up on the next run.
            DateTime now = DateTime.Now;
            if (GetAndUpdateStorageMachines())
            {
                LANVADEXLogger.Debug(LogKey.UploadStorageMachinesTask, "Uploaded StorageMachines changes.");
                if (!IsCancellationPending)
                {
                    CurrentStore.Instance.LastStorageMachineUpload = now;
                    return true;
                }
            }
            return false;
        }

        private bool GetAndUpdateStorageMachines()
        {
            bool successful = false;
            // Runs before the selection below, which filters on the stored last upload time.
            StorageMachinesHelper.UpdateStorageMachineCreatedWhereNull(Canceller);
            var newStorageMachines = StorageMachineList.SelectStorageNamesAddedSince(
                CurrentStore.Instance.LastStorageMachineUpload, Canceller);
            if (newStorageMachines != null)
            {
                // Credentials come from the configured machine storage name and password, and the
                // proxy is disposed after the single call. Success is read from the proxy's flag
                // before disposal.
                using (var maintenanceProxy =
                    new MaintenanceProxyWrapper(
                        new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(),
                                        Config.CurrentConfig.Instance.MachinePassword)))
                {
                    maintenanceProxy.AddStorageMachines(newStorageMachines);
                    successful = maintenanceProxy.Success;
                }
            }
            else
            {
                // Nothing new to send counts as success, so the stored time still moves forward.
                successful = true;
            }

            return successful;
        }
    }
}
