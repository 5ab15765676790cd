/*
 * Keeps up to MaximumPoolCount spare instances on a locked stack for reuse, alongside counters
 * that LogStats reports. Get hands out a stored instance, or default(T) when the stack is empty,
 * leaving the caller to allocate; Free puts instances back.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Logging;

namespace SOLROTIA.IO
{
    /// <summary>
    /// Use an object pool instead of actually allocating, etc.
    /// This should reduce memory fragmentation and improve performance
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObjectPool<T>
    {
        /// <summary>
        /// The largest stack size reached, not the cap, which is MaximumPoolCount.
        /// </summary>
        private int _maximum;
        /// <summary>
        /// Gets minus the frees the pool kept; frees dropped at the cap do not lower it.
        /// </summary>
        private int _delta;
        private float _totalGets;
        private string _poolName = "";

        private Stack<T> _items = new Stack<T>();
        private object _sync = new object();

        public int MaximumPoolCount { get; set; }

        public ObjectPool(int maximumPoolCount)
        {
            MaximumPoolCount = maximumPoolCount;
            _poolName = typeof(T).Name + "Pool";
        }

        public T Get()
        {
            lock (_sync)
            {
                _delta++;
                _totalGets++;
                if (_items.Count == 0)
                    return default(T); // ObjectPool is expected to be dry, no problem!
                return _items.Pop();
            }
        }

        public void Free(T item)
        {
            lock (_sync)
            {
                // At the cap the item is neither stored nor counted; a cap of 0 keeps nothing.
                if (_items.Count != MaximumPoolCount)
                {
                    _items.Push(item);
                    _delta--;
                    if (_items.Count > _maximum)
                        _maximum++;
                }
                // Just toss the item if we are at the maximum
            }
        }


        private T Pop()
        {            
            return _items.Pop();
        }

        public void ReleaseAll()
        {
            lock (_sync)
            {
                while (_items.Count > 0)
                    _items.Pop();
            }
        }

        public void LogStats()
        {            
            LANVADEXLogger.Info(LogKey.StatsMemory, string.Format("{0} Current = {1:#,##0}", _poolName, this.Count));
            LANVADEXLogger.Info(LogKey.StatsMemory, string.Format("{0} Maximum = {1:#,##0}", _poolName, this.Maximum));
            LANVADEXLogger.Info(LogKey.StatsMemory, string.Format("{0} Delta = {1:#,##0}", _poolName, this.Delta));
            LANVADEXLogger.Info(LogKey.StatsMemory, string.Format("{0} Total Allocations = {1:#,##0}", _poolName, this.TotalGets));
            // Treats each stack slot ever needed as one allocation. With Maximum 10 and TotalGets
            // 200 it reports 100 − 10 / 200 × 100 = 95%; TotalGets is float, so the division is
            // not truncated.
            LANVADEXLogger.Info(LogKey.StatsMemory, string.Format("{0} Percent Allocations Saved = {1:#,#0.#0}%", _poolName, 100 - (Maximum / TotalGets * 100)));
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public int Maximum
        {
            get { return _maximum; }
        }

        public int Delta
        {
            get { return _delta; }
        }

        public float TotalGets
        {
            get { return _totalGets; }
        }
    }
}
