using System;
using System.Threading;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// A part of the engine that MasterEngine starts, cancels and stops with the others.
    /// </summary>
    public interface IEngineWorker : ICancellable
    {
        event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;

        void Start();

        void Stop();
    }

    /// <summary>
    /// An engine worker on a thread of its own: DoStartupWork once, then DoWork again and again
    /// until cancelled. A corrupt client database is raised as OnCorruptClientDatabase; other
    /// errors are logged and the loop goes on.
    /// </summary>
    public abstract class WorkerThread : IEngineWorker
    {
        private const int StopTimeoutMilliseconds = 5000;
        private const int ErrorWaitSeconds = 30;

        private Thread _thread;

        protected WorkerThread(string name)
        {
            Name = name;
            ThreadCanceller = new OperationCanceller();
        }

        public event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;

        public string Name { get; private set; }

        protected OperationCanceller ThreadCanceller { get; private set; }

        public bool IsCancellationPending
        {
            get { return ThreadCanceller.IsCancellationPending; }
        }

        protected virtual void DoStartupWork()
        {
        }

        protected abstract void DoWork();

        public void Start()
        {
            ThreadCanceller.Reset();
            _thread = new Thread(Run);
            _thread.Name = Name;
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void CancelAsync()
        {
            ThreadCanceller.CancelAsync();
        }

        /// <summary>
        /// Cancels, wakes the thread from any wait and gives it five seconds to end before it is
        /// aborted.
        /// </summary>
        public void Stop()
        {
            CancelAsync();
            InterruptJoinAbort(_thread, StopTimeoutMilliseconds, Name);
            _thread = null;
        }

        /// <summary>
        /// Wakes the thread from any wait, then aborts it if it has not ended within timeoutMS.
        /// </summary>
        internal static void InterruptJoinAbort(Thread thread, int timeoutMS, string name)
        {
            if (thread == null)
            {
                return;
            }
            thread.Interrupt();
            if (!thread.Join(timeoutMS))
            {
                LANVADEXLogger.Warn(LogKey.UnexpectedException, "Aborting thread " + name);
                thread.Abort();
            }
        }

        private void Run()
        {
            bool started = false;
            while (!IsCancellationPending)
            {
                try
                {
                    if (!started)
                    {
                        DoStartupWork();
                        started = true;
                    }
                    DoWork();
                }
                catch (CorruptClientDatabaseException e)
                {
                    EventHandler<CorruptClientDBEventArgs> handler = OnCorruptClientDatabase;
                    if (handler != null)
                    {
                        handler(this, new CorruptClientDBEventArgs(e));
                    }
                    WaitAfterError();
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    LANVADEXLogger.Error(LogKey.UnexpectedException, "Error in worker thread " + Name, e, true);
                    WaitAfterError();
                }
            }
        }

        private void WaitAfterError()
        {
            try
            {
                EngineState.WorkWaitSeconds(ErrorWaitSeconds, ThreadCanceller);
            }
            catch (ThreadInterruptedException)
            {
            }
        }
    }
}
