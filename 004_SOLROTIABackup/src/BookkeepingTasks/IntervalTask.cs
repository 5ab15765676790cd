using System;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    /// <summary>
    /// A bookkeeping task due once at start and then an interval after its last successful run
    /// (kept in memory only).
    /// </summary>
    public abstract class IntervalTask : ScheduledTask
    {
        private readonly TimeSpan interval;
        private DateTime lastRun = DateTime.MinValue;

        protected IntervalTask(OperationCanceller oc, TimeSpan interval)
            : base(oc)
        {
            this.interval = interval;
        }

        public override string Name
        {
            get { return GetType().Name; }
        }

        public override DateTime GetNextRun()
        {
            return lastRun == DateTime.MinValue ? DateTime.MinValue : lastRun.Add(interval);
        }

        public override bool Run()
        {
            if (IsCancellationPending || !RunOnce())
                return false;
            lastRun = DateTime.Now;
            return true;
        }

        protected abstract bool RunOnce();
    }
}
