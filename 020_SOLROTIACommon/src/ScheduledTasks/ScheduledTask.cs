using System;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Common.ScheduledTasks
{
    /// <summary>
    /// A task that TaskAdministrator runs whenever its next run time has come.
    /// </summary>
    public abstract class ScheduledTask : CancellableObject
    {
        protected ScheduledTask(OperationCanceller canceller)
            : base(canceller)
        {
        }

        public abstract string Name { get; }

        public abstract DateTime GetNextRun();

        /// <summary>
        /// Does one run; false when the run did not succeed.
        /// </summary>
        public abstract bool Run();
    }
}
