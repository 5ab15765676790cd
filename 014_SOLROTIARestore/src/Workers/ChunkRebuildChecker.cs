/*
 * Decides whether a chunk is ready to decode. It counts the chunk's distinct fragments across
 * drives and compares that count with the parent file's source count plus the chunk's failed
 * decode count. Chunks whose parent is missing, Completed or marked DeleteFile are reported as not
 * ready.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Computer;
using System.Linq;

using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.Record;

using SOLROTIA.Logging;

namespace SOLROTIA.Restore.Workers
{
    class ChunkRebuildChecker : RestoreWorker<ChunkDescription, ChunkRebuildCheckerResult>
    {
        #region Overrides of RestoreWorker<ChunkDescription,RestoreWorkerResult>

        public override ChunkDescription WorkItem { get; set; }

        public override ChunkRebuildCheckerResult DoWork()
        {
            var output = new ChunkRebuildCheckerResult();
            output.ShouldContinue = false;
            try
            {
                var chunkRecord = ChunkRecord.Select(WorkItem);
                if (chunkRecord.ParentFile == null ||
                    chunkRecord.ParentFile.RestoreStatus == RestoreFiles.RestoreStatusTypes.DeleteFile ||
                    chunkRecord.ParentFile.RestoreStatus == RestoreFiles.RestoreStatusTypes.Completed)
                {
                    return output;
                }
                // Each failed decode raises the bar by one: with SourceCount 4 and
                // FailedDecodeCount 2, at least 6 distinct fragments are needed.
                if (GetFragCount(WorkItem) >= chunkRecord.ParentFile.SourceCount + chunkRecord.FailedDecodeCount)
                {
                    output.ShouldContinue = true;
                    output.ChunkReadyToBeRebuilt = chunkRecord;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and the chunk is reported as not ready.
                LANVADEXLogger.Error((LogKey)500,"Error Checking chunk",e);
            }
            return output;
        }

        private static int GetFragCount(ChunkDescription chunk)
        {
            ChunkFragGetter myChunkFragGetter = new ChunkFragGetter(chunk);
            LocalMachine.LifeboatDriveLoop(myChunkFragGetter, RestoreEngine.EngineCanceller);
            // Distinct by FileNameComparer, so a fragment found more than once counts once.
            List<string> fragsDistinct = myChunkFragGetter.Frags.Distinct(new Common.FileNameComparer()).ToList();
            return fragsDistinct.Count;
        }

        #endregion
    }
}
