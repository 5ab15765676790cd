/*
 * Collects erase-ahead stats left on lifeboat drives, acting as a worker for the drive loop. For
 * each drive it reads every *.EraseAheadStats file in this machine's outgoing folder into
 * EraseAheadStats, which accumulates across drives. A file whose DTO constructor throws
 * ArgumentException is deleted at once, with retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Shared.Stats;
using File = SOLROTIA.IO.File;
using Directory = SOLROTIA.IO.Directory;

namespace SOLROTIA.Maintenance
{
    class LoadEraseAheadStatsFromDisk : CancellableObject, ILifeboatDriveWorker
    {
        public List<EraseAheadStatsDTO> EraseAheadStats { get; set; }

        public LoadEraseAheadStatsFromDisk(OperationCanceller oc) : base (oc)
        {
            EraseAheadStats = new List<EraseAheadStatsDTO>();
        }

        /// <summary>
        /// Returns false only when cancellation interrupts the file loop. A missing or empty folder
        /// returns true.
        /// </summary>
        public bool DoDriveWork(LifeboatDrive ld)
        {
            var outgoingFolder = ld.BackupLocalOutgoingDir(CurrentConfig.Instance.MachineStorageName);
            if (Directory.Exists(outgoingFolder))
            {
                foreach (string f in Directory.GetFiles(outgoingFolder, "*.EraseAheadStats"))
                {
                    if (this.IsCancellationPending) { return false; }
                    try
                    {
                        this.EraseAheadStats.Add(new EraseAheadStatsDTO(f));
                    }
                    catch (ArgumentException)
                    {
                        // corrupt file exists delete it immediately
                        this.SafeDelete(f);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the delete up to 10 times, sleeping 100 ms after each failure and keeping the
        /// first exception for the log. Passes after a success find no file and do nothing.
        /// Cancellation stops the retries early, in which case the logged exception may be null.
        /// </summary>
        private void SafeDelete(string filePath)
        {
            Exception ex = null;
            for (ushort i = 0; i < 10; ++i)
            {
                if (this.IsCancellationPending) { break; }
                try
                {
                    if (File.Exists(filePath)) { File.Delete(filePath); }
                }
                catch (Exception innerEx)
                {
                    System.Threading.Thread.Sleep(100);
                    if (ex == null) { ex = innerEx; }
                }
            }

            // Whether to log depends on the file still existing, not on whether any attempt threw.
            if (File.Exists(filePath))
            {
                SOLROTIA.Logging.LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.EraseAhead, string.Format("Unable to delete {0}", filePath), ex);
            }
        }
    }
}
