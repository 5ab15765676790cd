/*
 * A thread-safe first-in, first-out queue whose Dequeue blocks until an item arrives. Enqueue and
 * Dequeue share one lock, and Enqueue pulses it to wake one waiting reader. With a starvation
 * timeout, a reader that waits that long and still finds the queue empty raises QueueStarved, then
 * goes back to waiting.
 */
using System.Collections.Generic;
using System;
using System.Threading;

namespace SOLROTIA.Restore
{
    internal class BlockingQueue<T>
    {
        public event EventHandler<EventArgs> QueueStarved;

        public int Count { get { return _queue.Count; } }
        /// <summary>
        /// Null when built with the parameterless constructor, which makes Dequeue wait with no
        /// timeout.
        /// </summary>
        private readonly int? StarvationTimeoutMilliseconds;
        private object SyncRoot = new object();

        public BlockingQueue(int starvationTimeoutMilliseconds)
        {
            StarvationTimeoutMilliseconds = starvationTimeoutMilliseconds;
        }

        public BlockingQueue()
        {
            
        }

        private Queue<T> _queue = new Queue<T>();

        public void Clear()
        {
            lock (SyncRoot)
            {
                _queue.Clear();
            }
        }

        public T Dequeue()
        {
            T t;
            lock (SyncRoot)
            {
                // The count is rechecked after every wake. Example: with 5000 ms and nothing
                // queued for 12 s, QueueStarved fires about twice before the item is taken.
                while (_queue.Count == 0)
                {
                    if (StarvationTimeoutMilliseconds != null)
                    {
                        Monitor.Wait(SyncRoot, (int)StarvationTimeoutMilliseconds);
                        if (_queue.Count == 0)
                        {
                            QueueStarved?.Invoke(this, new EventArgs());
                        }
                    }
                    else
                    {
                        Monitor.Wait(SyncRoot);
                    }
                }

                t = _queue.Dequeue();
            }
            return t;
        }

        public void Enqueue(T t)
        {
            lock (SyncRoot)
            {
                _queue.Enqueue(t);
                Monitor.Pulse(SyncRoot);
            }
        }

        public bool Contains(T key)
        {
            return _queue.Contains(key);
        }

    }

}
