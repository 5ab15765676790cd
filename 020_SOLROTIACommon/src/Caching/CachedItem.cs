using System;

namespace SOLROTIA.Common.Caching
{
    /// <summary>
    /// A value kept until a given time; GetValue gives null once it has expired.
    /// </summary>
    public class CachedItem<T> where T : class
    {
        private readonly object _sync = new object();
        private T _value;
        private DateTime _expiration;

        /// <param name="key">Names the cached value.</param>
        public CachedItem(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        public T GetValue()
        {
            lock (_sync)
            {
                return DateTime.Now < _expiration ? _value : null;
            }
        }

        public void SetValue(T value, DateTime absoluteExpiration)
        {
            lock (_sync)
            {
                _value = value;
                _expiration = absoluteExpiration;
            }
        }
    }
}
