/*
 * Runs erase-ahead on a worker thread about every seven seconds. A single GetErasers picks the
 * lifeboat drives that need space freed, and each Eraser erases. When any bytes were erased, the
 * results are reported to the control server and peers and subtracted from each drive's storage
 * size. Erase-ahead stats still left on the drives are then resent. One GetErasers is kept for the
 * thread's lifetime, which lets its six-hour danger-zone clock carry over between passes.
 */
using System;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance.EraseAhead;
using SOLROTIA.Shared.Stats;

namespace SOLROTIA.Maintenance.Thread
{
    public sealed class EraseAheadThread : WorkerThread
    {
        private GetErasers _eraserGetter;

        #region Constructor

        public EraseAheadThread() : base("Erase Ahead") 
        {
            // Created once, so its danger-zone timestamp survives across DoWork passes.
            _eraserGetter = new GetErasers(ThreadCanceller);
        }

        #endregion

        #region Thread methods

        protected override void DoWork()
        {
            RunWorker();
            EngineState.WorkWaitSeconds(7, ThreadCanceller);
        }

        private void RunWorker()
        {
            // PopulateErasers appends, so the previous pass's erasers are dropped first.
            this._eraserGetter.Erasers.Clear();
            this._eraserGetter.PopulateErasers();

            if (this._eraserGetter.Erasers.Count > 0)
            {
                LANVADEXLogger.Debug(LogKey.EraseAhead, "We need to erase ahead");
                var erasedStorage = EraseStorage(this._eraserGetter);
                // Reporting and size updates are skipped when nothing was erased. Leftover stats
                // are still resent whenever any eraser existed.
                if (erasedStorage > 0)
                {
                    ReportErasedStorageToServer(this._eraserGetter);
                    UpdateStorageSize(this._eraserGetter);
                }
                UploadFailedEraseAheadStats();
            }
        }

        /// <summary>
        /// If a drive was disconnected before the erase stats could be uploaded they are left on the disk and this
        /// method will clean those things up.
        /// </summary>
        private void UploadFailedEraseAheadStats()
        {
            // LifeboatDriveLoop hands each drive to the loader, which fills one shared list before
            // anything is uploaded.
            var loadStats = new LoadEraseAheadStatsFromDisk(this.ThreadCanceller);
            try
            {
                LocalMachine.LifeboatDriveLoop(loadStats, this.ThreadCanceller);

                if (loadStats.EraseAheadStats.Count > 0)
                {
                    LANVADEXLogger.Debug(LogKey.Maintenance, "Resending Erased files.");
                    bool success = false;
                    using (var client = new StatsProxyWrapper(new Credentials(
                        CurrentConfig.Instance.MachineStorageName.ToString(), 
                        CurrentConfig.Instance.MachinePassword)))
                    {
                        // All stats go in one upload. Local files are deleted only when the proxy
                        // reports success, so a failed upload leaves them for a later pass.
                        client.UploadEraseAheadStats(loadStats.EraseAheadStats.ToArray());
                        success = client.Success;
                    }

                    if (success)
                    {
                        foreach (var stat in loadStats.EraseAheadStats)
                        {
                            stat.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception every loaded stat is deleted, so those stats are not tried
                // again.
                foreach (var stat in loadStats.EraseAheadStats) { stat.Delete(); }
                LANVADEXLogger.Error(LogKey.Maintenance, "UploadFailedEraseAheadStats error", ex, true);
            }
        }

        /// <summary>
        /// Update the size on the erased drives
        /// </summary>
        /// <param name="getBytesToKill"></param>
        private void UpdateStorageSize(GetErasers getBytesToKill)
        {
            // Subtracts each eraser's bytes from its drive, so a StorageSize of 10,000 with 2,500
            // erased becomes 7,500. Cancellation stops further updates, and an error on one drive
            // is logged while the rest continue.
            foreach (var eraser in getBytesToKill.Erasers)
            {
                try
                {
                    if (this.IsCancellationPending) { break; }
                    eraser.DriveToErase.StorageSize += eraser.NumBytesErased * -1;
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.EraseAheadThread, string.Format("Error updating storage sizes on drive {0}", eraser.DriveLetter), ex);
                }
            }
        }

        /// <summary>
        /// Report the erased files to the server
        /// </summary>
        /// <param name="getBytesToKill"></param>
        private void ReportErasedStorageToServer(GetErasers getBytesToKill)
        {
            // send server messages for erased locations
            foreach (var eraser in getBytesToKill.Erasers)
            {
                // Each eraser reports to the control server before its peers. A failure is logged
                // and the loop moves on to the next eraser.
                try
                {
                    if (this.IsCancellationPending) { break; }
                    LANVADEXLogger.Debug(LogKey.EraseAheadThread, "Reporting Erased Files.");
                    eraser.ReportToControlServer();
                    eraser.ReportToPeers();
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.EraseAheadThread, string.Format("Error reporting erased files on drive {0}", eraser.DriveLetter), ex, true);
                }
            }
        }

        /// <summary>
        /// To the actual erasing of the storage file.
        /// </summary>
        /// <param name="getBytesToKill"></param>
        /// <returns></returns>
        private long EraseStorage(GetErasers getBytesToKill)
        {
            // delete the files
            var totalErased = 0L;
            // Sums NumBytesErased only for erasers whose Erase returned; one that throws adds
            // nothing. For example, erasers freeing 100 and 50 bytes plus a third that throws give
            // 150.
            foreach (var eraser in getBytesToKill.Erasers)
            {
                try
                {
                    if (this.IsCancellationPending) { break; }
                    LANVADEXLogger.Debug(LogKey.EraseAheadThread, "Erasing Files.");
                    eraser.Erase();
                    totalErased += eraser.NumBytesErased;
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.EraseAheadThread, string.Format("Error erasing files on drive {0}", eraser.DriveLetter), ex);
                }
            }
            return totalErased;
        }
        #endregion
    }
}
