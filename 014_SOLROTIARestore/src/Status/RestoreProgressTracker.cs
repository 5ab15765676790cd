/*
 * Computes restore progress from the restore database lists and keeps some totals cached in static
 * fields. CurrentProgress is a weighted figure that is recomputed at most once every ten seconds.
 * The Total counts are read once and kept until Reset restores their -1 sentinels, while the
 * remaining, rebuilt and transferring counts query the lists on every access. StepProgressTracker
 * is a separate per-step size ratio with a completion flag.
 */
using System;
using SOLROTIA.Common;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Logging;
namespace SOLROTIA.Restore.Status
{
    public static class RestoreProgressTracker
    {

        /// <summary>
        /// Throttle window for CurrentProgress, paired with LastProgressCheckUtc, which records
        /// when the last recompute happened.
        /// </summary>
        private static TimeSpan MinProgressCheck = new TimeSpan(0, 0, 10);
        private static DateTime LastProgressCheckUtc = DateTime.UtcNow;

        /// <summary>
        /// Weights for the three progress parts. They add up to 1.0, so the result stays between 0
        /// and 1 when each part does. Example: transfer 0.5, rebuild bytes 0.2 and rebuild count
        /// 0.1 give 0.2 + 0.06 + 0.03 = 0.29.
        /// </summary>
        private const double TransferPercent = 0.4;
        private const double RebuildBytesPercent = 0.3;
        private const double RebuildCountPercent = 0.3;

        /// <summary>
        /// -1 marks a value that is not yet loaded; the matching getter queries the list once and
        /// caches the result.
        /// </summary>
        private static int _totalChunks = -1;
        private static int _totalExistingCount = -1;
        private static int _totalExistingChunkCount = -1;
        private static int _totalPeerCount = -1;
        private static double _currentProgress = -1;
        public static bool AreAllChunksTransferred { get { return TransferringChunkCount == 0; } }
        public static bool AreAllFilesRebuilt { get { return RemainingFileCount == 0; } }

        public static bool AreAllPeersTransferred { get { return UncompletedPeerCount == 0; } } 
        
        
        /// <summary>
        /// Clears only the cached values. LastProgressCheckUtc is left alone, but the -1 progress
        /// forces the next CurrentProgress read to recompute anyway.
        /// </summary>
        public static void Reset()
        {
            _totalChunks = -1;
            _totalExistingCount = -1;
            _totalExistingChunkCount = -1;
            _totalPeerCount = -1;
            _currentProgress = -1;
        }

        public static double CurrentProgress
        {
            //shouldn't need to query the db more than once every 10 seconds.
            get
            {
                // Recomputes when nothing is cached yet or when ten seconds have passed since the
                // last recompute. Otherwise the old figure is returned even if the database has
                // changed.
                if (_currentProgress == -1 || (LastProgressCheckUtc.Add(MinProgressCheck) <= DateTime.UtcNow))
                {

                _currentProgress = (GetRebuildBytesProgress() * RebuildBytesPercent)
                                   + (GetTransferProgress() * TransferPercent)
                                   + (GetRebuildCountProgress() * RebuildCountPercent);
                    LastProgressCheckUtc = DateTime.UtcNow;
                }
                
                return _currentProgress;
            }
        }

        //Total
        public static int TotalFileCount
        {
            get { return RestoreFilesList.RowCount(); }
        }

        public static int TotalChunkCount
        {
            get
            {
                if (_totalChunks == -1)
                {
                    _totalChunks = ChunkList.RowCount();
                }
                return _totalChunks;
            }
        }

        public static int TotalExistingCount
        {
            get
            {
                if (_totalExistingCount == -1)
                    _totalExistingCount = RestoreFilesList.GetAlreadyExistsCount();
                return _totalExistingCount;
            }
        }

        public static int TotalExistingChunkCount
        {
            get
            {
                if (_totalExistingChunkCount == -1)
                    _totalExistingChunkCount = ChunkList.GetAlreadyExistsCount();
                return _totalExistingChunkCount;
            }
        }

        public static int TotalPeerCount
        {
            get
            {
                if (_totalPeerCount == -1)
                    _totalPeerCount = StoragePeersList.RowCount();
                return _totalPeerCount;
            }
        }

        /// <summary>
        /// Reloads the peer total unconditionally and bypasses the cache in TotalPeerCount.
        /// </summary>
        public static void RefreshTotalPeerCount()
        {
            _totalPeerCount = StoragePeersList.RowCount();
        }

        //Rebuilt
        public static int RebuiltFileCount { get { return RestoreFilesList.GetRebuiltCount(); } }

        //Not Rebuilt
        public static int RemainingFileCount { get { return RestoreFilesList.GetRemainingCount(); } }

        //Error Rebuilding
        public static int ErrorRebuildingFileCount { get { return RestoreFilesList.GetErrorRebuildingCount(); } }

        //Transferring
        public static int TransferringChunkCount
        {
            get { return ChunkList.GetStillTransferringCount(); }
        }

        //Rebuilt
        public static int RebuiltChunkCount
        {
            get { return ChunkList.GetRebuiltCount(); }
        }

        public static int UncompletedPeerCount
        {
            get { return StoragePeersList.UncompletedPeerCount(); }
        } 

        private static double GetTransferProgress()
        {
            return ChunkList.GetTransferProgress();
        }
        
        private static double GetRebuildBytesProgress()
        {
            return ChunkList.GetRebuildProgress();
        }

        private static double GetRebuildCountProgress()
        {
            return ChunkList.GetRebuildCountProgress();
        }
    }

    

    /// <summary>
    /// Tracks one step as CompleteSize over TotalSize; SetComplete pins the answer to 1 whatever
    /// the sizes are.
    /// </summary>
    internal class StepProgressTracker
    {
        public double TotalSize { get; set; }
        public double CompleteSize { get; set; }
        public int CompletedCount { get; set; }
        bool IsComplete;

        public double GetProgress()
        {
            // Double division does not throw here. TotalSize 0 gives NaN when CompleteSize is 0
            // and Infinity when CompleteSize is positive.
            if (!IsComplete)
                return (CompleteSize) / TotalSize;
            return 1;
            
        }

        public void SetComplete()
        {
            IsComplete = true;
        }
    }
}
