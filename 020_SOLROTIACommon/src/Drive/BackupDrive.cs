using System;
using System.IO;
using System.Linq;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Drive
{
    public static class BackupDrive
    {
        /// <summary>
        /// The drive to pack a file on: the one with the most free space that still keeps the
        /// backup buffer free with the file's copy and its frags on it; "" when no drive can.
        /// </summary>
        public static string GetBest(long fileSize)
        {
            ErasureCodeCount2 counts = ErasureCodeCounts.Values.FirstOrDefault(c => c.FileLengthLowerLimit <= fileSize && fileSize <= c.FileLengthUpperLimit)
                ?? ErasureCodeCounts.Values.Last();
            long needed = fileSize + fileSize * (counts.SourceCount + counts.ErasureCount) / counts.SourceCount;
            return MostFreeDrive.GetBest(drive => drive.FreeSpaceModified - IO.Globals.BackupBufferSize > needed);
        }

        /// <summary>
        /// True once the machine's outgoing folders hold MaxOutgoingSizeBytes or more.
        /// </summary>
        public static bool IsOutgoingQueueFull(Guid machine, OperationCanceller canceller)
        {
            long outgoing = 0;
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                if (canceller.IsCancellationPending)
                {
                    return false;
                }
                outgoing += IO.Directory.GetDirSize(new IO.DirectoryInfo(drive.BackupLocalOutgoingDir(machine)),
                    () => canceller.IsCancellationPending, () => EngineState.CheckUserActivity());
            }
            return outgoing >= IO.Globals.MaxOutgoingSizeBytes;
        }

        /// <summary>
        /// Deletes the files in the outgoing folders that are neither frags waiting to be sent nor
        /// erase-ahead stats waiting to be uploaded.
        /// </summary>
        public static void LogAndDeleteAllJunkInOutgoing(Guid machine, OperationCanceller canceller)
        {
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                foreach (string file in IO.Directory.GetFiles(drive.BackupLocalOutgoingDir(machine)).ToList())
                {
                    if (canceller.IsCancellationPending)
                    {
                        return;
                    }
                    if (file.EndsWith(IO.Globals.JacketFileExt, StringComparison.OrdinalIgnoreCase)
                        || file.EndsWith(IO.Globals.SentJacketExt, StringComparison.OrdinalIgnoreCase)
                        || file.EndsWith(IO.Globals.EraseAheadStatsFileExt, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    LANVADEXLogger.Warn(LogKey.BackupError, "Deleting junk in outgoing: " + file);
                    IO.File.Delete(file);
                }
            }
        }
    }
}
