using System.Threading;
using SOLROTIA.Common.Threading;

namespace SolmeRen.Threading
{
    /// <summary>
    /// A background job of the client on a thread of its own, with its own cancel flag.
    /// </summary>
    public abstract class ClientAppWorkerThread : WorkerThread2
    {
        protected ClientAppWorkerThread(string name, ThreadPriority priority)
            : base(name, priority, new OperationCanceller())
        {
        }

        /// <summary>
        /// True once cancelling has been asked for; the job returns at its next check.
        /// </summary>
        protected bool Cancel
        {
            get { return IsCancellationPending; }
        }

        public void RequestCancel()
        {
            CancelAsync();
        }
    }
}
