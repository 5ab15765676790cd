/*
 * Runs a fixed set of thirteen bookkeeping and maintenance tasks on a worker thread through one
 * TaskAdministrator built with the thread's canceller. Each DoWork run clears the administrator,
 * registers the tasks in the listed order, each with the same ThreadCanceller, and then hands
 * control to RunTasksInfinite.
 */
using System.Threading;
using System.Timers;
using SOLROTIA.Backup.BookkeepingTasks;
using SOLROTIA.Backup.ScheduledTasks;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance.ScheduledTasks;

namespace SOLROTIA.Backup.Thread
{
    public class BookkeepingTasksThread:WorkerThread
    {

        private TaskAdministrator taskAdmin;

        public BookkeepingTasksThread():base("Bookkeeping Tasks")
        {
            taskAdmin = new TaskAdministrator(ThreadCanceller, true);
        }

        protected override void DoWork()
        {
            // Clearing first means a repeated DoWork starts from an empty list, so no task is
            // registered twice.
            taskAdmin.Clear();

            taskAdmin.AddTask(new FindStrandedPendingTransferTask(ThreadCanceller));
            taskAdmin.AddTask(new ReconcileServerSourceFilesTask(ThreadCanceller));
            taskAdmin.AddTask(new ReconcileServerStorageMachinesTask(ThreadCanceller));
            taskAdmin.AddTask(new UpdateServerSourceFilesTask(ThreadCanceller));
            taskAdmin.AddTask(new UpdateServerStorageMachinesTask(ThreadCanceller));
            taskAdmin.AddTask(new UploadTransferStatsTask(ThreadCanceller));
            taskAdmin.AddTask(new UploadLogsTask(ThreadCanceller));
            taskAdmin.AddTask(new UploadRSVStats(ThreadCanceller));
            taskAdmin.AddTask(new VerifyLocalDatabaseIntegrity(ThreadCanceller));
            taskAdmin.AddTask(new SyncTimeWithServer(ThreadCanceller));
            taskAdmin.AddTask(new VerifyStorageMachines(ThreadCanceller));
            taskAdmin.AddTask(new FindInactiveSourceMachines(ThreadCanceller));
            taskAdmin.AddTask(new ServerSpeedTest(ThreadCanceller));

            taskAdmin.RunTasksInfinite();
        }

    }
}
