/*
 * Every 62 hours, measured from a persisted timestamp, sends the local list of storage names to
 * the server through a maintenance proxy and gets back a list of machine IDs. It then deletes the
 * local sourced frag and machine records for those IDs. Run moves the timestamp to its own start
 * time only when reconciliation succeeds and no cancellation is pending. A null or empty local
 * list counts as success without contacting the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.PersistedStore;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup.ScheduledTasks
{
    public class ReconcileServerStorageMachinesTask : ScheduledTask
    {
        public override string Name
        {
            get { return "ReconcileServerStorageMachinesTask"; }
        }

        public ReconcileServerStorageMachinesTask(OperationCanceller oc) : base(oc) { }

        public override DateTime GetNextRun()
        {
            // Example: a last reconcile on Monday at 08:00 plus 62 hours gives Wednesday at 22:00.
            return CurrentStore.Instance.LastStorageMachineReconcile.Add(Globals.StorageMachineReconcileInterval);
        }

        public override bool Run()
        {
            // Captured before the work starts, so the stored time never runs ahead of what this
            // reconciliation saw.
            DateTime now = DateTime.Now;
            if (ReconcileStorageMachines())
            {
                LANVADEXLogger.Debug(LogKey.UploadStorageMachinesTask, "reconciled storage machines.");
                if (!IsCancellationPending)
                {
                    CurrentStore.Instance.LastStorageMachineReconcile = now;
                    return true;
                }
            }
            return false;
        }

        private bool ReconcileStorageMachines()
        {
            bool successful = false;
            var serverStorageMachines = StorageMachineList.SelectStorageNames(Canceller);
            var missingMachines = new List<Guid>();
            if (serverStorageMachines != null && serverStorageMachines.Any())
            {
                using (var maintenanceProxy =
                    new MaintenanceProxyWrapper(
                        new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(),
                                        Config.CurrentConfig.Instance.MachinePassword)))
                {
                    missingMachines = maintenanceProxy.ReconcileStorageMachines(serverStorageMachines);
                    successful = maintenanceProxy.Success;
                }

                // Deletion depends only on the returned list, not on the proxy's Success flag.
                if (missingMachines.Any())
                {
                    StorageMachinesHelper.DeleteSourcedFragAndMachineRecords(missingMachines, Canceller);
                }
            }
            else
            {
                // Having no local storage machines counts as success, so the timestamp still moves
                // forward.
                successful = true;
            }

            return successful;
        }
    }
}
