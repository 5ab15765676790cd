/*
 * Coordinates the file scanner (MonitorManager) and the BackupOrganizer, which share one
 * OperationCanceller, so that the two alternate. When a scan completes, a backup pass is started;
 * when a pass completes, a paused scanner is resumed or, if none is running, a change scan starts
 * once ScanInterval has passed since the last scan. Start does this on its own thread. If no first
 * scan has ever completed, it first starts a new-files scan and polls each second until source
 * files exist. Corrupt-database events from both workers are passed on, and a timer logs both busy
 * flags every 60000 ms.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Backup.Task;
using SOLROTIA.Common;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.PersistedStore;
using SOLROTIA.Common.Services;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Logging;
using Timer = System.Timers.Timer;
namespace SOLROTIA.Backup.Thread
{
    public class BackupAndScanAdmin : IEngineWorker
    {
        private MonitorManager monitorManager;

        private BackupOrganizer backupOrganizer;

        /// <summary>
        /// Starting at the calendar minimum makes the first computed wait in
        /// backupOrganizer_BackupPassComplete negative, so the first change scan starts without
        /// delay.
        /// </summary>
        private DateTime LastScanPass = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;

        private TimeSpan ScanInterval = new TimeSpan(1, 0, 0);

        public event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;

        public bool IsCancellationPending
        {
            get { return opCanceller.IsCancellationPending; }
        }

        /// <summary>
        /// Shared with both workers, so CancelAsync and Stop reach the scanner and the backup
        /// thread at once.
        /// </summary>
        OperationCanceller opCanceller = new OperationCanceller();
        object threadStartSync = new object();

        /// <summary>
        /// Started in StartScanAndBackup and stopped in CancelAsync; each tick only writes a debug
        /// line.
        /// </summary>
        private Timer status = new Timer(60000);


        public BackupAndScanAdmin()
        {
            backupOrganizer = new BackupOrganizer(opCanceller);
            backupOrganizer.OnCorruptClientDatabase += subThread_OnCorruptClientDatabase;
            monitorManager = new MonitorManager(opCanceller);
            monitorManager.OnCorruptClientDatabase += subThread_OnCorruptClientDatabase;
            monitorManager.ScanComplete += monitorManager_ScanComplete;
            backupOrganizer.BackupPassComplete += backupOrganizer_BackupPassComplete;

            status.Elapsed += status_Elapsed;

        }

        /// <summary>
        /// The worker is passed on as sender so subscribers can tell which one hit the corruption.
        /// </summary>
        private void subThread_OnCorruptClientDatabase(object sender, CorruptClientDBEventArgs e)
        {
            if(OnCorruptClientDatabase != null)
                OnCorruptClientDatabase(sender, e);

        }

        public void PauseScannerIfRunning()
        {
            if (monitorManager.IsBusy && !monitorManager.IsPaused && !IsCancellationPending)
            {
                monitorManager.PauseAsync();
            }
        }

        public void ResumeScanner()
        {
            // The scanner is not resumed while a backup pass is busy; the BackupPassComplete
            // handler resumes it when the pass ends.
            if (monitorManager.IsPaused && !backupOrganizer.IsBusy && !IsCancellationPending)
            {
                monitorManager.Resume();
            }
        }

        /// <summary>
        /// Only signals cancellation and stops the status timer; it does not wait for either
        /// worker.
        /// </summary>
        public void CancelAsync()
        {
            opCanceller.CancelAsync();
            status.Stop();
        }

        /// <summary>
        /// Cancellation is signalled first so loops woken by Interrupt see it and exit. The scanner
        /// gets 2000 ms and the backup thread 4000 ms before being aborted.
        /// </summary>
        public void Stop()
        {
            opCanceller.CancelAsync();

            monitorManager.InterruptJoinAbort(2000);

            backupOrganizer.InterruptJoinAbort(4000);
        }

        /// <summary>
        /// Returns at once: the first scan and the wait for its first files run on their own
        /// thread, so the engine goes on to start its other workers even with an empty backup set.
        /// </summary>
        public void Start()
        {
            var starter = new System.Threading.Thread(StartScanAndBackup);
            starter.Name = "BackupAndScanAdmin Start";
            starter.IsBackground = true;
            starter.Start();
        }

        private void StartScanAndBackup()
        {
            try
            {
                status.Start();
                if (!CurrentStore.Instance.IsFirstScanComplete)
                {
                    monitorManager.FindNewFilesAsync();
                    // The loop also ends on cancellation, and StartBackupProcess then refuses to
                    // start a pass.
                    while (!ClientSourceFilesList.SourceFilesExist(opCanceller) && !IsCancellationPending)
                    {
                        LANVADEXLogger.Debug(LogKey.Backup, "Waiting for the fisrt scanner pass to add files for backup.");
                        EngineState.WorkWaitSeconds(1, opCanceller);
                    }
                    StartBackupProcess();
                }
                else
                {
                    StartBackupProcess();
                }
            }
            catch (SEHException ex)
            {
                // A native SEH failure is logged and the backup service is stopped through
                // ServiceOperations.
                LANVADEXLogger.Error(LogKey.Backup, "Unrecoverable database error, restarting service.", ex, true);
                ServiceOperations.StopBackupService();
            }
            catch (CorruptClientDatabaseException ex)
            {
                if(OnCorruptClientDatabase != null)
                    OnCorruptClientDatabase(this, new CorruptClientDBEventArgs(ex));
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Backup, "Backup organizer error.", ex, true);
            }
        }

        private void StartBackupProcess()
        {
            // The lock makes the IsBusy check and the start call run one caller at a time; the
            // callers are the starter thread and the ScanComplete handler.
            lock (threadStartSync)
            {
                if (!backupOrganizer.IsBusy && !IsCancellationPending)
                {
                    backupOrganizer.BackupAndRepairScannedFilesAsync();
                }
            }
        }

        /// <summary>
        /// Runs on the backup thread that raised the event, after IsBusy is already false, so the
        /// wait below holds that thread rather than the scanner.
        /// </summary>
        private void backupOrganizer_BackupPassComplete(object sender, EventArgs e)
        {
            if (monitorManager.IsPaused && !IsCancellationPending)
            {
                monitorManager.Resume();
            }
            else if (!monitorManager.IsBusy && !IsCancellationPending)
            {
                // Example: last scan at 10:00 with a one-hour interval and now 10:20 gives 2400000
                // ms, so it waits 40 minutes; at 11:05 the value is negative and the scan starts
                // at once.
                double waitTime = LastScanPass.Add(ScanInterval).Subtract(DateTime.Now).TotalMilliseconds;
                if (waitTime > 100)
                {
                    EngineState.WorkWait((int) waitTime, opCanceller);
                }

                monitorManager.FindBackupSetChangesAsync();
            }
        }

        private void monitorManager_ScanComplete(object sender, EventArgs e)
        {
            if (!CurrentStore.Instance.IsFirstScanComplete && !IsCancellationPending)
            {
                // FirstScanPass is recorded only for the first completed scan, and not under
                // cancellation.
                CurrentStore.Instance.FirstScanPass = DateTime.Now;
            }

            // Updated on every completed scan, so the next one-hour interval is measured from
            // here.
            LastScanPass = DateTime.Now;
            StartBackupProcess();
        }

        public void status_Elapsed(object source, ElapsedEventArgs e)
        {
            LANVADEXLogger.Debug(LogKey.Backup,
                            string.Format("Scanner Running {0} , Backup Running {1}", monitorManager.IsBusy,
                                          backupOrganizer.IsBusy));
        }
    }
}
