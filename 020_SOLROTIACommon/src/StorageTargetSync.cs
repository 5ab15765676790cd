using System;
using System.Collections.Generic;

namespace SOLROTIA.Common
{
    /// <summary>
    /// Marks things as in use by one worker at a time: AcquireLock takes one that is free and
    /// returns false for one in use, without waiting.
    /// </summary>
    public abstract class InUseSet<T>
    {
        private readonly HashSet<T> _inUse = new HashSet<T>();

        public bool AcquireLock(T item)
        {
            lock (_inUse)
            {
                return _inUse.Add(item);
            }
        }

        public void ReleaseLock(T item)
        {
            lock (_inUse)
            {
                _inUse.Remove(item);
            }
        }

        public bool IsInUse(T item)
        {
            lock (_inUse)
            {
                return _inUse.Contains(item);
            }
        }
    }

    /// <summary>
    /// The peers being sent to: one transfer connection to a peer at a time.
    /// </summary>
    public sealed class StorageTargetSync : InUseSet<Guid>
    {
        private static readonly StorageTargetSync _instance = new StorageTargetSync();

        public static StorageTargetSync Instance
        {
            get { return _instance; }
        }
    }
}
