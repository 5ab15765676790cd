/*
 * Caches a TransferModeAndList that pairs the JustThese transfer mode with every chunk description
 * ChunkList reports as needing frags. The cache is built on first read and rebuilt once five
 * minutes have passed since the last build.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.List;

namespace SOLROTIA.Restore.Status
{
    static class TransferModeTracker
    {
        private static object Lock = new object();
        private static TransferModeAndList _cachedModeAndList = null;
        private static DateTime LastCacheFlush = DateTime.Now;
        /// <summary>
        /// Five minutes, as hours, minutes, seconds.
        /// </summary>
        private static readonly TimeSpan CacheExpiration = new TimeSpan(0,5,0);

        public static TransferModeAndList TransferMode
        {
            get
            {
                if (_cachedModeAndList == null)
                {
                    lock (Lock)
                    {
                        _cachedModeAndList = GetTransferMode();
                        LastCacheFlush = DateTime.Now;
                    }
                }
                else if (LastCacheFlush.Add(CacheExpiration) < DateTime.Now)
                {
                    lock (Lock)
                    {
                        _cachedModeAndList = GetTransferMode();
                        LastCacheFlush = DateTime.Now;
                    }
                }
                return _cachedModeAndList;
            }
        }

        public static TransferModeAndList GetTransferMode()
        {
            // The chunk descriptions are copied into a new list held by the cached value.
            return new TransferModeAndList(StoragePeers.TransferModes.JustThese,new List<ChunkDescription>(ChunkList.GetAllNeedFrags()));
        }
    }
}
