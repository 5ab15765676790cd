/*
 * Runs a server source file reconciliation every three days with the task's canceller. The
 * last-run time is kept only in memory and starts at the calendar's earliest date, so the first
 * run is due as soon as the task exists. It moves forward after every run, whether the
 * reconciliation succeeded or not, and Run always returns true.
 */
using System;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance;

namespace SOLROTIA.Backup.ScheduledTasks
{
    public class ReconcileServerSourceFilesTask : SOLROTIA.Common.ScheduledTasks.ScheduledTask
    {
        public override string Name
        {
            get { return "ReconcileServerSourceFilesTask"; }
        }

        //keep track of last run time for task - not persisted between program restarts
        private DateTime LastServerSFReconcile = System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;

        /// <summary>
        /// Three days, zero hours.
        /// </summary>
        private readonly TimeSpan ServerSFReconcileInterval = new TimeSpan(3, 0, 0, 0);
        private bool serverSFReconciled = false;

        public ReconcileServerSourceFilesTask(OperationCanceller oc) : base(oc) { }

        public override DateTime GetNextRun()
        {
            return LastServerSFReconcile.Add(ServerSFReconcileInterval);
        }

        public override bool Run()
        {
            // A new reconciler is created on each run.
            var ssfr = new ServerSourceFileReconciler();
            if (ssfr.ReconcileSourceFiles(Canceller))
                serverSFReconciled = true;

            LastServerSFReconcile = DateTime.Now;

            return true;
        }
    }
}
