/*
 * Runs three data maintenance tasks on a worker thread under one task administrator that runs them
 * indefinitely: reliability rating calculation, cleanup of old frags and files, and sending RSV
 * requests.
 */
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Maintenance.ScheduledTasks;

namespace SOLROTIA.Maintenance.Thread
{
    public class DataMaintenanceTasksThread : WorkerThread
    {
        private TaskAdministrator taskAdmin;

        public DataMaintenanceTasksThread()
            : base("Data Maintenance")
        {
            this.taskAdmin = new TaskAdministrator(this.ThreadCanceller, false);
        }

        protected override void DoWork()
        {
            // Clearing first keeps the task list from collecting duplicates whenever DoWork runs
            // again.
            this.taskAdmin.Clear();

            this.taskAdmin.AddTask(new CalcReliabilityRating(ThreadCanceller));
            this.taskAdmin.AddTask(new CleanOldFragsAndFiles(ThreadCanceller));
            this.taskAdmin.AddTask(new SendRSVRequests(ThreadCanceller));

            this.taskAdmin.RunTasksInfinite();
        }
    }
}
