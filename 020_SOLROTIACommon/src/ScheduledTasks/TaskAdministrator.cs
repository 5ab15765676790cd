using System;
using System.Collections.Generic;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.ScheduledTasks
{
    /// <summary>
    /// Runs a worker's scheduled tasks, each when its next run time has come, until cancelled.
    /// </summary>
    public class TaskAdministrator
    {
        private const int IdleWaitSeconds = 10;

        private readonly OperationCanceller _canceller;
        private readonly bool _checkUserActivity;
        private readonly List<ScheduledTask> _tasks = new List<ScheduledTask>();

        /// <param name="checkUserActivity">Give way to the user before each task.</param>
        public TaskAdministrator(OperationCanceller canceller, bool checkUserActivity)
        {
            _canceller = canceller;
            _checkUserActivity = checkUserActivity;
        }

        public void AddTask(ScheduledTask task)
        {
            _tasks.Add(task);
        }

        public void Clear()
        {
            _tasks.Clear();
        }

        /// <summary>
        /// Returns only on cancellation. A task that fails is logged and tried again when it is next
        /// due; a corrupt client database ends the run and reaches the worker.
        /// </summary>
        public void RunTasksInfinite()
        {
            while (!_canceller.IsCancellationPending)
            {
                foreach (ScheduledTask task in _tasks)
                {
                    if (_canceller.IsCancellationPending)
                    {
                        return;
                    }
                    if (task.GetNextRun() > DateTime.Now)
                    {
                        continue;
                    }
                    if (_checkUserActivity)
                    {
                        EngineState.CheckUserActivity();
                    }
                    try
                    {
                        if (!task.Run())
                        {
                            LANVADEXLogger.Debug(LogKey.Scheduling, task.Name + " did not complete.");
                        }
                    }
                    catch (CorruptClientDatabaseException)
                    {
                        throw;
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        LANVADEXLogger.Error(LogKey.Scheduling, "Error running scheduled task " + task.Name, e, true);
                    }
                }
                EngineState.WorkWaitSeconds(IdleWaitSeconds, _canceller);
            }
        }
    }
}
