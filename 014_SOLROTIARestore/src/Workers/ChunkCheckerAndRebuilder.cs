/*
 * Defines result types for restore workers, a shared lock-guarded cache of incoming fragment
 * paths, and a worker that checks one chunk and rebuilds it. ChunkCheckerAndRebuilder first runs
 * ChunkRebuildChecker. If the chunk has enough fragments and the engine is not cancelling, files
 * above 10485760 bytes go to ChunkRebuilder and smaller ones to RestoreInMemory, which rebuilds
 * the whole file at once. The cache gives out its contents as one batch only when full, unless
 * forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore.Workers
{

    public abstract class RestoreWorkResult
    {
        public bool ShouldContinue { get; set; }
    }

    /// <summary>
    /// At most one of these is set: ChunkRebuilt on the chunk path, FileBuilt on the in-memory
    /// path.
    /// </summary>
    class ChunkOrFileRebuildResult : RestoreWorkResult
    {
        public ChunkRecord ChunkRebuilt { get; set; }
        public RestoreFiles FileBuilt { get; set; }
    }
    /// <summary>
    /// Callers add paths freely. TryGetCacheAndClear returns a batch only when 500 or more paths
    /// are held, while ForceGetCacheAndClear drains any non-empty cache. Both copy and clear under
    /// the same lock, so each path is handed out once.
    /// </summary>
    static class IncomingFragCache
    {
        public const int MaxCacheSize = 500;
        public const int FragCacheTimeoutMS = 60000;

        public static bool TryGetCacheAndClear(out string[] output)
        {
            lock (SyncRoot)
            {
                if (IsFull)
                {
                    // The array is taken before Clear, so later Adds do not touch what the caller
                    // received.
                    output = _incomingFragCache.ToArray();
                    _incomingFragCache.Clear();
                    return true;
                }
                else
                {
                    output = null;
                    return false;
                }
            }
        }

        public static bool ForceGetCacheAndClear(out string[] output)
        {
            lock (SyncRoot)
            {
                if (_incomingFragCache.Any())
                {
                    output = _incomingFragCache.ToArray();
                    _incomingFragCache.Clear();
                    return true;
                }
                else
                {
                    output = null;
                    return false;
                }
            }
        }


        public static void Add(string fragPath)
        {
            lock (SyncRoot)
            {
                _incomingFragCache.Add(fragPath);
            }
        }

        /// <summary>
        /// The whole sequence is added under one lock, so no drain can split it.
        /// </summary>
        public static void Add(IEnumerable<string> fragPaths)
        {
            lock (SyncRoot)
            {
                foreach (var fragPath in fragPaths)
                {
                    _incomingFragCache.Add(fragPath);
                }
            }
        }

        static bool IsFull { get { return _incomingFragCache.Count >= MaxCacheSize; } }


        private static object SyncRoot = new object();
        private static List<string> _incomingFragCache = new List<string>();
    }
    class ChunkCheckerAndRebuilder : RestoreWorker<SOLROTIA.Common.ChunkData.ChunkDescription, ChunkOrFileRebuildResult>
    {
        #region Overrides of RestoreWorker<ChunkDescription,ChunkOrFileRebuildResult>

        public override Common.ChunkData.ChunkDescription WorkItem { get; set; }

        public override ChunkOrFileRebuildResult DoWork()
        {
            var output = new ChunkOrFileRebuildResult {ShouldContinue = false};

            try
            {
                var chunkRebuildChecker = new ChunkRebuildChecker() {WorkItem = WorkItem};
                var chunkRebuildCheckerResult = chunkRebuildChecker.DoWork();

                if (chunkRebuildCheckerResult.ShouldContinue &&
                    chunkRebuildCheckerResult.ChunkReadyToBeRebuilt != null &&
                    !RestoreEngine.EngineCanceller.IsCancellationPending)
                {
                    var fileRecord = RestoreFiles.Select(WorkItem.SourceFileGUID);

                    // Strictly greater: a file of exactly 10485760 bytes is rebuilt in memory.
                    if (fileRecord.SizeBytes > 10485760)
                    {
                        var decoder = new ChunkRebuilder() {WorkItem = WorkItem};

                        var result = decoder.DoWork();

                        output.ShouldContinue = result.ShouldContinue;
                        output.ChunkRebuilt = result.ChunkRebuilt;
                        return output;
                    }
                    else
                    {
                        //File less than 10MB, do in memory
                        var decoder = new Task.RestoreInMemory()
                        {
                            WorkItem = WorkItem
                        };

                        var result = decoder.DoWork();

                        output.ShouldContinue = result.ShouldContinue;
                        output.FileBuilt = result.RebuiltFileRecord;
                        return output;
                    }
                }
                else
                {
                    return output;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged, and the default result with ShouldContinue false is
                // returned.
                LANVADEXLogger.Error((LogKey)500,"Error in Chunk Checker and Rebuilder", e);
            }
            return output;
        }
        #endregion
    }
}
