/*
 * Holds items in two tiers: a FIFO of pending items, and a list of items Dequeue has handed out
 * that are still counted and deduplicated until Release removes them. Enqueue adds an item only if
 * it is in neither tier, then pulses one waiter. Dequeue blocks on the shared SyncRoot monitor
 * until the queue has an item, then moves the head into the list. When a starvation timeout is
 * set, each timed wait that ends with both tiers empty raises QueueStarved while the lock is still
 * held, and the wait goes on.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace SOLROTIA.Restore
{
    class BlockingTieredQueue<T>
    {
        /// <summary>
        /// Raised inside Dequeue's lock, so handlers run on the waiting consumer's thread while
        /// other callers of the queue are blocked.
        /// </summary>
        public event EventHandler<EventArgs> QueueStarved;

        public bool _allowDuplicates;

        /// <summary>
        /// Null after the parameterless constructor, which makes Dequeue wait with no timeout and
        /// never raise QueueStarved.
        /// </summary>
        readonly Nullable<int> StarvationTimeoutMilliseconds;
        private readonly Object SyncRoot = new Object();

        private Queue<T> _queue = new Queue<T>();
        /// <summary>
        /// Items returned by Dequeue and not yet passed to Release; they still stop an equal item
        /// from being enqueued again.
        /// </summary>
        private List<T> _list = new List<T>();

        public int Count { get { return _queue.Count + _list.Count; } }
        public int QueueCount { get { return _queue.Count; } }
        public int ListCount { get { return _list.Count; } }
        
        
        public BlockingTieredQueue(int starvationTimeoutMilliseconds)
        {
            StarvationTimeoutMilliseconds = starvationTimeoutMilliseconds;
        }

        public BlockingTieredQueue(int starvationTimeoutMilliseconds, bool allowDuplicates)
        {
            StarvationTimeoutMilliseconds = starvationTimeoutMilliseconds;
            _allowDuplicates = allowDuplicates;
        }

        public BlockingTieredQueue()
        {

        }


        public void Clear()
        {
            lock (SyncRoot)
            {
                _queue.Clear();
                _list.Clear();
            }
        }

        public T Dequeue()
        {
            lock (SyncRoot)
            {
                // A loop rather than a single wait, because being woken or timing out does not
                // mean an item is present once the lock is reacquired.
                while (_queue.Count == 0)
                {
                    if (StarvationTimeoutMilliseconds != null)
                    {
                        Monitor.Wait(SyncRoot, StarvationTimeoutMilliseconds.Value);

                        // Starvation is reported only when nothing is in flight either; while
                        // items sit in the list the consumer just keeps waiting.
                        if (_queue.Count == 0 && _list.Count == 0)
                        {
                            EventHandler<EventArgs> handler = QueueStarved;
                            if (handler != null)
                            {
                                handler(this, new EventArgs());
                            }
                        }
                    }
                    else
                    {
                        Monitor.Wait(SyncRoot);
                    }
                }

                T output = _queue.Dequeue();
                _list.Add(output);
                return output;
            }
        }

        public void Enqueue(T t)
        {
            lock (SyncRoot)
            {
                // Equality follows T's Equals; a duplicate is dropped without notice and no waiter
                // is pulsed.
                if (!_queue.Contains(t) && !_list.Contains(t))
                {
                    _queue.Enqueue(t);
                    Monitor.Pulse(SyncRoot);
                }
            }
        }
        public void Release(T t)
        {
            lock (SyncRoot)
            {

                // Removes one matching entry, and an item not in the list is ignored. No pulse is
                // sent, since removing from the list never makes the queue non-empty.
                _list.Remove(t);

            }
        }
        public bool Contains(T key)
        {
            return (_queue.Contains(key) || _list.Contains(key));
        }
    }
}
