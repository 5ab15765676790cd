/*
 * Decides whether a file can be rebuilt by counting its chunk files across the lifeboat drives and
 * comparing that count with the file record's SplitCount.
 */
using System;
using System.Linq;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Database;
using SOLROTIA.Database.Record;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore.Workers
{
    class FileRebuildChecker : RestoreWorker<Guid, FileRebuildCheckerResult>
    {
        public override Guid WorkItem { get; set; }

        // do we have enough frags of this file
        public override FileRebuildCheckerResult DoWork()
        {
            FileRebuildCheckerResult result = new FileRebuildCheckerResult();
            RestoreFiles fileRecord = RestoreFiles.Select(WorkItem);

            // A missing record or one that is AlreadyRestored or Completed is never ready;
            // Downtime is not excluded here.
            if (fileRecord == null || fileRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.AlreadyRestored || fileRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.Completed)
            {
                result.ShouldContinue = false;
                return result;
            }
            // Ready only when the distinct chunk count equals SplitCount: with SplitCount 4,
            // finding three chunks, or four names where one appears on two drives, gives false.
            if (this.GetChunkCount(this.WorkItem) == fileRecord.SplitCount)
            {
                result.ShouldContinue = true;
                result.FileReadyToBeRebuilt = fileRecord;
            }
            else
            {
                result.ShouldContinue = false;
            }
            return result;
        }

        /// <summary>
        /// Chunk files are counted across all drives; a chunk found on two drives counts once.
        /// </summary>
        private int GetChunkCount(Guid name)
        {
            ChunkGetter worker = new ChunkGetter(name);
            LocalMachine.LifeboatDriveLoop(worker, RestoreEngine.EngineCanceller);

            return worker.Chunks.Distinct(new SOLROTIA.Common.FileNameComparer()).Count();
        }

    }
}
