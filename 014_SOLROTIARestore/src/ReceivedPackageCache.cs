/*
 * Tallies fragments received per storage GUID in memory and pushes the totals to StoragePeers in
 * bulk, at most once per 60-second interval. Add bumps a counter and then tries a flush. A flush
 * runs only after the interval has passed: it snapshots and clears the dictionary under the lock,
 * then queues the database update on a thread-pool thread. A flush is only tried from Add or a
 * direct call, so pending counts wait for the next call after the interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Database.Record;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Restore
{
    static class ReceivedPackageCache
    {
        static object PackageReceivedSync = new object();
        static Dictionary<Guid, int> PackageReceivedCache = new Dictionary<Guid, int>();
        static DateTime LastPackageReceivedCacheFlush = DateTime.Now;
        const int PackageReceivedCacheIntervalS = 60;

        public static void Add(Guid storageName, int fragsReceived)
        {
            lock (PackageReceivedSync)
            {
                if (!PackageReceivedCache.ContainsKey(storageName))
                    PackageReceivedCache.Add(storageName, 0);
                // Counts accumulate between flushes: Add(g, 3) then Add(g, 2) leaves 5 pending for
                // g.
                PackageReceivedCache[storageName] += fragsReceived;

                // Called while holding the lock; C# lock is reentrant on the same thread, so the
                // nested lock does not block.
                FlushPackageReceivedCacheAsync();
            }
        }

        public static void FlushPackageReceivedCacheAsync()
        {
            lock (PackageReceivedSync)
            {
                if (LastPackageReceivedCacheFlush.AddSeconds(PackageReceivedCacheIntervalS) < DateTime.Now)
                {
                    // ToArray copies the pairs, so the Clear below does not empty what the queued
                    // update receives.
                    var peersAndFrags = PackageReceivedCache.ToArray();
                    ThreadPoolWrapper.QueueWithCatch(FlushPackageReceivedCache, peersAndFrags);
                    PackageReceivedCache.Clear();
                    // The interval restarts only when a flush actually happens.
                    LastPackageReceivedCacheFlush = DateTime.Now;
                }
            }
        }

        static void FlushPackageReceivedCache(object peersAndFrags)
        {
            // Casts back the snapshot array queued by FlushPackageReceivedCacheAsync.
            StoragePeers.BulkUpdateFragsReceived((KeyValuePair<Guid, int>[]) peersAndFrags);
        }
    }
}
