/*
 * Base for restore worker threads: Start creates a named thread that calls the subclass's Run in a
 * loop until the restore engine's canceller reports cancellation. Each exception from Run is
 * logged and swallowed, so one failed pass does not end the loop, and IsInfinite lets a subclass
 * stop after one pass. InterruptJoinAbort and Join let owners stop or wait on the thread. OnEvent
 * raises events handler by handler, marshalling to ISynchronizeInvoke targets when they require
 * it.
 */
using System;
using System.ComponentModel;
using System.Threading;
using SOLROTIA.Common.Events;
using SOLROTIA.Restore.EngineEvents;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore
{
    abstract class RestoreThreadBase
    {
        /// <summary>
        /// required variables 
        /// </summary>
        private Thread actionThread;

        /// <summary>
        /// Gets the name of the thread.
        /// </summary>
        /// <value>The name of the thread.</value>
        protected abstract string ThreadName { get; }

        /// <summary>
        /// Executes the required actions for each thread 
        /// </summary>
        protected abstract void Run();

        public event EventHandler<RestoreErrorEventArgs> OnErrorOccured;

        /// <summary>
        /// Triggers the error occured.
        /// </summary>
        /// <param name="e">The e.</param>
        protected void TriggerErrorOccured(RestoreErrorEventArgs e)
        {
            OnEvent<RestoreErrorEventArgs>(OnErrorOccured, e);
        }

        public void Start()
        {
            lock (this)
            {
                // Each call creates a new thread and overwrites the field, so InterruptJoinAbort
                // and Join see only the most recent one.
                actionThread = new Thread(new ThreadStart(InfiniteRun));
                actionThread.Name = ThreadName;
                actionThread.Start();
            }
        }

        protected virtual bool IsInfinite { get { return true; } }

        private void InfiniteRun()
        {
            // The condition is tested only between passes, so a pass already running completes
            // first.
            while (!RestoreEngine.EngineCanceller.IsCancellationPending)
            {
                try
                {
                    Run();
                }
                catch (Exception ex)
                {
                    // Catching Exception also catches a ThreadInterruptedException raised by
                    // Interrupt, so an interrupt ends the current pass but not the loop unless
                    // cancellation is pending.
                    LANVADEXLogger.Error(LogKey.RestoreThreadListenerActivity, "Unknown restore thread error", ex, true);
                }

                if (!IsInfinite)
                    break;
            }
        }

        public void InterruptJoinAbort(int timeoutMS)
        {
            if (actionThread != null)
            {
                // Interrupt takes effect only when the thread blocks in a wait, sleep or join; if
                // the thread has not ended within timeoutMS, Abort follows.
                actionThread.Interrupt();
                if (!actionThread.Join(timeoutMS))
                {
                    LANVADEXLogger.Warn(LogKey.RestoreThreadListenerActivity, "Aborting Thread " + actionThread.Name);
                    actionThread.Abort();
                }
                // Cleared in both cases, so a second call does nothing.
                actionThread = null;
            }
        }
        
        public bool Join(int timeoutMS)
        {
            // Returns false both on timeout and when no thread was started or InterruptJoinAbort
            // has already cleared it.
            return actionThread != null ? actionThread.Join(timeoutMS) : false;
        }
        

        /// <summary>
        /// Called when [event].
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="Event">The event.</param>
        /// <param name="Args">The args.</param>
        protected void OnEvent<T>(EventHandler<T> Event, T Args) where T : EventArgs
        {
            if (Event != null)
            {
                Delegate[] invocationList = Event.GetInvocationList();

                // A directly invoked handler that throws ends this loop, so later handlers in the
                // list are not called.
                foreach (Delegate invocation in invocationList)
                {
                    EventHandler<T> local = (EventHandler<T>)invocation;

                    // controls don't live on the main thread, so they throw exceptions on cross access 
                    if ((local.Target != null) && (local.Target is ISynchronizeInvoke))
                    {
                        try
                        {
                            ISynchronizeInvoke target = (ISynchronizeInvoke)local.Target;
                            if (target.InvokeRequired)
                            {
                                // BeginInvoke queues the call on the target's thread and returns
                                // at once, so such handlers run asynchronously and their
                                // exceptions do not reach this loop.
                                target.BeginInvoke(local, new Object[] { this, Args });
                                continue;
                            }
                        }
                        catch
                        {
                            // couldn't marshal - invoke directly
                        }
                    }

                    // no marshalling needed (or possible), invoke directly
                    local(this, Args);
                }
            }
        }

        public void UnhookEvents()
        {
            // Only the error event is cleared here; subclasses clear their own events.
            SubscriptionRemover.RemoveDelegates(ref OnErrorOccured);
        }
    }
}
