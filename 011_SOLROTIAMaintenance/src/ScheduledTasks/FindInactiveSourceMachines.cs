/*
 * A scheduled task that runs at most once a day. It sends this machine's list of source machines
 * to the control server, then deletes local storage for every machine the server reports as
 * inactive or orphaned. When anything was removed, it recomputes storage size on all drives. The
 * time of the last completed run sets the schedule.
 */
using System;
using System.Globalization;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.MaintenanceService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.Storage;
using SOLROTIA.Storage.List;
using SOLROTIA.Storage.Writers;

namespace SOLROTIA.Maintenance.ScheduledTasks
{
    public class FindInactiveSourceMachines : ScheduledTask
    {
        private static TimeSpan HowOften = new TimeSpan(1, 0, 0, 0);
        private static int OrphanedHours = -240;
        public override string Name { get { return "FindInactiveSourceMachines"; } }
        /// <summary>
        /// Starts at the calendar's earliest date, so GetNextRun returns a time long past until a
        /// run completes.
        /// </summary>
        private DateTime lastRun = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
        public FindInactiveSourceMachines(OperationCanceller oc) : base(oc) { }
        public override DateTime GetNextRun()
        {
            return this.lastRun.Add(HowOften);
        }
        public override bool Run()
        {
            LANVADEXLogger.Debug(LogKey.Maintenance, "Running FindInactiveSourceMachines");
            var allSourceMachines = SourceMachineList.GetSourceMachines(CurrentConfig.Instance.MachineStorageName).ToArray();
            // With no source machines, the run counts as done without contacting the server.
            if (allSourceMachines == null || allSourceMachines.Length == 0) { this.lastRun = DateTime.Now; return true; }
            var returnValue = this.ReconcileSourceMachines(allSourceMachines);
            int countRemoved = 0;
            // A failed server call returns false before lastRun is updated, so GetNextRun keeps
            // returning the earlier time.
            if (returnValue == null) { return false; }
            if (returnValue.InactiveMachines != null)
            {
                // Inactive and orphaned machines are removed the same way, each list with its own
                // StorageCleaner. A machine listed in both is removed and counted twice.
                var storageCleaner = new StorageCleaner(Canceller);
                foreach (var machineStorageName in returnValue.InactiveMachines)
                {
                    storageCleaner.RemoveAll(machineStorageName, CurrentConfig.Instance.MachineStorageName);
                    ++countRemoved;
                    EngineState.CheckUserActivity();
                    EngineState.PerfWait(634, "FindInactiveSourceMachines", Canceller);
                }
            }
            if (returnValue.OrphanedMachines != null)
            {
                var storageCleaner = new StorageCleaner(Canceller);
                foreach (var machineStorageName in returnValue.OrphanedMachines)
                {
                    storageCleaner.RemoveAll(machineStorageName, CurrentConfig.Instance.MachineStorageName);
                    ++countRemoved;
                    EngineState.CheckUserActivity();
                    EngineState.PerfWait(634, "FindInactiveSourceMachines", Canceller);
                }
            }
            if (countRemoved > 0)
            {
                LANVADEXLogger.Info(LogKey.Maintenance, string.Format("Deleted storage for {0} inactive or orphaned Machines", countRemoved));
                // Sizes are recomputed once after all removals rather than per machine, and only
                // when something was removed.
                StorageSizeCalculator.SetStorageSizeOnDiskAllDrives(CurrentConfig.Instance.MachineStorageName, this.Canceller);
            }
            this.lastRun = DateTime.Now;
            return true;
        }
        /// <summary>
        /// Returns null when the proxy reports failure, which Run treats as a failed run.
        /// </summary>
        private ReconcileSourceMachinesData ReconcileSourceMachines(Guid[] sourceMachines)
        {
            using (var client = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                var returnValue = client.ReconcileSourceMachines(sourceMachines);
                return client.Success ? returnValue : null;
            }
        }
    }
}
