using System;
using System.Collections.Generic;
using System.Threading;
using SOLROTIA.Common.Events;
using SOLROTIA.Common.Threading;
using SOLROTIA.Restore.Workers;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore
{
    /// <summary>
    /// This class is used to queue the packages being received by the peer so multiple threads can be
    /// spawned and the files in a package are extracted in a fifo manner.
    /// </summary>
    /// <typeparam name="TWorker">A class of type RestoreWorker used to spawn new threads and process packages and frags.</typeparam>
    /// <typeparam name="TWorkItem">Type of work</typeparam>
    /// <typeparam name="TWorkResult">The RestoreWorkResult returned by the RestoreWorker.DoWork method.</typeparam>
    internal class QueuedThread<TWorker, TWorkItem, TWorkResult> : RestoreThreadBase
        where TWorker : RestoreWorker<TWorkItem, TWorkResult>, new()
        where TWorkResult : RestoreWorkResult
    {
        /// <summary>
        /// When 1, Run handles items on the base thread, one at a time. A value above 1 dispatches
        /// to the thread pool and limits the number of workers with threadaphore.
        /// </summary>
        private readonly int MaxConcurrentThreadCount = 1;
        private object Lock = new object();
        private BlockingTieredQueue<TWorkItem> _workItems = new BlockingTieredQueue<TWorkItem>();
        private Semaphore threadaphore;

        public bool Starved { get; private set; }

        public event EventHandler<WorkCompleteEventArgs<TWorkResult>> WorkComplete;

        private void OnWorkComplete(WorkCompleteEventArgs<TWorkResult> e)
        {
            OnEvent(WorkComplete, e);
        }

        public event EventHandler<EventArgs> ThreadStarved;

        private void OnThreadStarved(EventArgs e)
        {
            OnEvent(ThreadStarved, e);
        }

        public bool IsBusy
        {
            get { return _workItems.ListCount > 0; }
        }

        public int PendingCount
        {
            get { return _workItems.QueueCount; }
        }

        public int WorkingCount
        {
            get { return _workItems.ListCount; }
        }

        /// <summary>
        /// Uses the default queue, so no starvation timeout is set and ThreadStarved never fires.
        /// </summary>
        public QueuedThread()
        {

        }

        public QueuedThread(int starvationTimeoutMilliseconds)
        {
            _workItems = new BlockingTieredQueue<TWorkItem>(starvationTimeoutMilliseconds);
            _workItems.QueueStarved += _workItems_QueueStarved;
        }

        public QueuedThread(int maxConcurrentCount, int starvationTimeoutMilliseconds)
            : this(starvationTimeoutMilliseconds)
        {
            // The semaphore exists only for this constructor, and only the branch for more than 1
            // uses it.
            threadaphore = new Semaphore(maxConcurrentCount, maxConcurrentCount);
            MaxConcurrentThreadCount = maxConcurrentCount;

        }

        private void _workItems_QueueStarved(object sender, EventArgs e)
        {
            // Starved is reported only when nothing is queued and no item is still in progress, so
            // work in flight is not taken as finished.
            if (_workItems.Count == 0)
            {
                if (!IsBusy)
                {
                    Starved = true;
                    OnThreadStarved(new EventArgs()); //tells the RestoreEngine there is no more to work.
                }
            }
        }

        protected override void Run()
        {
            if (MaxConcurrentThreadCount > 1)
            {
                // Blocks until a worker slot is free before queueing, which keeps at most
                // maxConcurrentCount dequeues running.
                threadaphore.WaitOne();
                ThreadPoolWrapper.QueueWithCatch(DequeueAndWork);
            }
            else
            {
                var itemKey = _workItems.Dequeue();
                DoTheWork(itemKey);
                _workItems.Release(itemKey); // Release until the worker thread is complete so the file is not confused as a missing package.
            }
        }

        private void DequeueAndWork()
        {
            // If Dequeue throws, Release gets default(TWorkItem).
            TWorkItem itemKey = default(TWorkItem);
            try
            {
                itemKey = _workItems.Dequeue();
                DoTheWork(itemKey);
            }
            finally
            {
                _workItems.Release(itemKey); // Release the fact the thread is running if it has been started.
                threadaphore.Release();  //release thread lock.
            }
        }

        private void DoTheWork(TWorkItem itemKey)
        {
            try
            {
                Starved = false;

                var worker = new TWorker();

                worker.WorkItem = itemKey;

                

                // The result is held in a local, so each pool worker checks and reports only its own.
                TWorkResult workResult = worker.DoWork(); //this result is the path to the frag after it has been decrypted and released from the storage folder.
                
                if (workResult.ShouldContinue)
                {
                    OnWorkComplete(new WorkCompleteEventArgs<TWorkResult>(workResult));
                }

            }
                
            catch (ThreadInterruptedException)
                {
                    // An interrupt caused by cancellation ends the work quietly; any other
                    // interrupt is rethrown.
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                    {
                        return;
                    }
                    else
                    {
                        throw;
                    }
                }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.RestoreEngine, string.Format("Error in QueuedThread!!!! {0} {1} {2}", GetType(), e.Message, e.StackTrace), e);
            }
        }



        public void AddToQueue(TWorkItem key)
        {
            AddToQueue(key, false);
        }

        /// <summary>
        /// AllowDuplicates is ignored here and the key is always enqueued.
        /// </summary>
        public void AddToQueue(TWorkItem key, bool AllowDuplicates)
        {
            //the thread does not have to be running.
            _workItems.Enqueue(key);
        }

        public void AddToQueue(IEnumerable<TWorkItem> keys)
        {
            AddToQueue(keys, false);
        }

        public void AddToQueue(IEnumerable<TWorkItem> keys, bool AllowDuplicates)
        {
            foreach (var key in keys) 
            {
                // Skips keys already queued unless duplicates are allowed; the check is not atomic
                // with the enqueue.
                if (!_workItems.Contains(key) || AllowDuplicates)
                {
                    _workItems.Enqueue(key);
                }
            }
            //the thread does not have to be running.
        }

        protected override string ThreadName
        {
            get { return typeof(TWorker).ToString(); }
        }

        public void UnhookEvents()
        {
            SubscriptionRemover.RemoveDelegates(ref WorkComplete);
            SubscriptionRemover.RemoveDelegates(ref ThreadStarved);
            base.UnhookEvents();
        }
    }
}
