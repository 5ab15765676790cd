using System;
using System.Collections.Generic;
using System.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Threading
{
    public class QueueOverflowArgs<T> : EventArgs
    {
        public QueueOverflowArgs(T theOverFlow)
        {
            TheOverFlow = theOverFlow;
        }

        /// <summary>
        /// The item that did not fit in the queue; the handler keeps it elsewhere.
        /// </summary>
        public T TheOverFlow { get; private set; }
    }

    /// <summary>
    /// Works through queued items one at a time on a thread of its own. An item added to a full
    /// queue goes to OnQueueOverflow instead; an empty queue raises OnQueueStarved so the owner can
    /// refill it, then waits for the next item.
    /// </summary>
    public abstract class QueuedThread<T> : CancellableObject
    {
        private const int StarvedWaitMilliseconds = 1000;

        private readonly string _name;
        private readonly ThreadPriority _priority;
        private readonly int _maxQueueSize;
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly AutoResetEvent _itemAdded = new AutoResetEvent(false);
        private Thread _thread;

        protected QueuedThread(string name, ThreadPriority priority, int maxQueueSize, OperationCanceller canceller)
            : base(canceller)
        {
            _name = name;
            _priority = priority;
            _maxQueueSize = maxQueueSize;
        }

        public event EventHandler<QueueOverflowArgs<T>> OnQueueOverflow;

        public event EventHandler<EventArgs> OnQueueStarved;

        protected abstract void DoWorkForSingleItem(T workItem);

        public void AddToQueue(T item)
        {
            lock (_queue)
            {
                if (_queue.Count < _maxQueueSize)
                {
                    _queue.Enqueue(item);
                    _itemAdded.Set();
                    return;
                }
            }
            EventHandler<QueueOverflowArgs<T>> handler = OnQueueOverflow;
            if (handler != null)
            {
                handler(this, new QueueOverflowArgs<T>(item));
            }
        }

        public void RunAsync()
        {
            _thread = new Thread(Run);
            _thread.Name = _name;
            _thread.Priority = _priority;
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void InterruptJoinAbort(int timeoutMS)
        {
            WorkerThread.InterruptJoinAbort(_thread, timeoutMS, _name);
            _thread = null;
        }

        private bool TryDequeue(out T item)
        {
            lock (_queue)
            {
                if (_queue.Count > 0)
                {
                    item = _queue.Dequeue();
                    return true;
                }
            }
            item = default(T);
            return false;
        }

        private void Run()
        {
            while (!IsCancellationPending)
            {
                try
                {
                    T item;
                    if (!TryDequeue(out item))
                    {
                        EventHandler<EventArgs> starved = OnQueueStarved;
                        if (starved != null)
                        {
                            starved(this, EventArgs.Empty);
                        }
                        if (!TryDequeue(out item))
                        {
                            _itemAdded.WaitOne(StarvedWaitMilliseconds);
                            continue;
                        }
                    }
                    DoWorkForSingleItem(item);
                }
                catch (ThreadInterruptedException)
                {
                    return;
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    LANVADEXLogger.Error(LogKey.UnexpectedException, "Error in " + _name, e, true);
                }
            }
        }
    }
}
