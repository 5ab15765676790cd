using System;
using System.ComponentModel;
using System.Threading;
using SOLROTIA.Common.Events;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// One job on a thread of its own under its owner's canceller: RunAsync runs DoThreadWork once
    /// and raises WorkCompleted when it ends. CancelAsync cancels this job alone.
    /// </summary>
    public abstract class WorkerThread2 : CancellableObject
    {
        private readonly string _name;
        private readonly ThreadPriority _priority;
        private volatile bool _cancelled;
        private Thread _thread;

        protected WorkerThread2(string name, ThreadPriority priority, OperationCanceller canceller)
            : base(canceller)
        {
            _name = name;
            _priority = priority;
        }

        public event EventHandler<EventArgs> WorkCompleted;

        public override bool IsCancellationPending
        {
            get { return _cancelled || base.IsCancellationPending; }
        }

        protected abstract void DoThreadWork(DoWorkEventArgs e);

        public void RunAsync()
        {
            RunAsync(null);
        }

        public void RunAsync(object argument)
        {
            _thread = new Thread(() => Run(argument));
            _thread.Name = _name;
            _thread.Priority = _priority;
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void CancelAsync()
        {
            _cancelled = true;
        }

        public void InterruptJoinAbort(int timeoutMS)
        {
            WorkerThread.InterruptJoinAbort(_thread, timeoutMS, _name);
            _thread = null;
        }

        public void UnhookEvents()
        {
            SubscriptionRemover.RemoveDelegates(ref WorkCompleted);
        }

        private void Run(object argument)
        {
            try
            {
                DoThreadWork(new DoWorkEventArgs(argument));
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, "Error in " + _name, e, true);
            }
            EventHandler<EventArgs> handler = WorkCompleted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
