/*
 * Runs the backup service's engine. Start creates any missing databases, queues immediate start-up
 * work and the referral check on the thread pool, and arms a one-shot timer whose DelayedStart
 * initializes directories and databases, builds the engine workers and starts them with
 * erase-ahead and a periodic heartbeat. A corrupt client database switches the engine into rebuild
 * mode: workers are paused, a rebuilder runs, and its completion event resumes the engine. The
 * corruption can be found at start, found on resume or reported by a worker. Pause, Resume and the
 * stop path serialize on one lock and share one operation canceller, so a stop or pause cancels
 * pending start-up and resume work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using SOLROTIA.Backup;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Backup.Thread;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Services;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Messaging;
using SOLROTIA.Database.Record;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IO;
using SOLROTIA.ControlServer;
using SOLROTIA.Listener;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance.DatabaseRecovery;
using SOLROTIA.Maintenance.DatabaseRecovery.SourcedFrags;
using SOLROTIA.Maintenance.Thread;
using SOLROTIA.P2P;

namespace SOLROTIA.Engine
{
    public class MasterEngine
    {
        /// <summary>
        /// Heartbeat period after the first beat; HeartbeatTimer_Elapsed turns it into 10 * 60 *
        /// 1000 = 600000 ms.
        /// </summary>
        private const int HeartBeatMinutes = 10;
        /// <summary>
        /// Passed to the TransferController that InitWorkers builds.
        /// </summary>
        private const Int16 TransferThreadCount = 3;

        /// <summary>
        /// Shared cancellation flag: Stop and Pause set it, Resume and the rebuild path reset it,
        /// and StartEngine and DBRebuilder_OnRebuildComplete check it before going on.
        /// </summary>
        private OperationCanceller engineOpCanceller = new OperationCanceller();
        /// <summary>
        /// Guards HasRebuildProcessBeenStarted so that only the first corrupt-database report from
        /// any worker starts a rebuild.
        /// </summary>
        private object RebuildSyncRoot = new object();
        /// <summary>
        /// Serializes Pause, Resume, the stop path and the worker set-up in StartEngine, so the
        /// Workers list is never rebuilt while it is being cancelled or stopped.
        /// </summary>
        private object StopStartSyncRoot = new object();

        private Heartbeater EngineHeartbeater = new Heartbeater();
        /// <summary>
        /// Starts at 1000 ms so the first heartbeat comes one second after the engine starts; later
        /// beats use the HeartBeatMinutes period.
        /// </summary>
        private System.Timers.Timer HeartbeatTimer = new System.Timers.Timer(1000);
        private USBDriveWatcher usbDriveWatcher;
        private LocalServiceListener SOLROTIAServiceListener;
        private List<IEngineWorker> Workers = new List<IEngineWorker>();

        private BackupDatabaseRebuilder BackupDBRebuilder;
        private SourcedFragsDatabaseRebuilder SourcedFragsDBRebuilder;
        /// <summary>
        /// Set when a rebuilder is started and cleared only when a rebuild completes without a
        /// pending cancellation; Stop, Pause and the heartbeat branch on it.
        /// </summary>
        private bool IsRebuildMode = false;
        /// <summary>
        /// Cleared together with IsRebuildMode on completion, so a later corrupt-database report
        /// can start a new rebuild.
        /// </summary>
        private bool HasRebuildProcessBeenStarted = false;

        private EraseAheadThread EraseAhead;

        /// <summary>
        /// Sent with every heartbeat; set by Pause and cleared by Resume.
        /// </summary>
        private bool isPaused = false;
        /// <summary>
        /// One-shot: DelayedStart stops and disposes it on its first tick, so StartEngine runs once
        /// per Start.
        /// </summary>
        private System.Timers.Timer delayedStartTimer { get; set; }

        /*PUBLIC METHODS*/
        public void Start()
        {
            // Runs synchronously before anything is queued, so the databases exist before start-up
            // work or the delayed start touches them.
            EnsureDatabases();
            delayedStartTimer = new System.Timers.Timer();
            delayedStartTimer.Elapsed += new System.Timers.ElapsedEventHandler(DelayedStart);

            // ImmediateStartUp and CheckReferralToken run on pool threads right away, independent
            // of each other and of the delayed start.
            ThreadPoolWrapper.QueueWithCatch(ImmediateStartUp);

            ThreadPoolWrapper.QueueWithCatch(CheckReferralToken);

            // 0.04 * 60000 * 100 = 240000 ms, so the engine proper starts four minutes after Start
            // returns.
            delayedStartTimer.Interval = 0.04 * 60000 * 100;
            delayedStartTimer.Start();
        }

        public void Stop()
        {
            LANVADEXLogger.Debug(LogKey.MasterEngine, String.Format("Stopping the master engine."));

            // In rebuild mode the rebuilders are stopped first; the workers are already stopped by
            // Pause, and StopEngineWork still stops erase-ahead, the heartbeat and the USB watcher.
            if (IsRebuildMode)
            {
                // Set before the rebuilders stop so that DBRebuilder_OnRebuildComplete, if raised
                // during the stop, does not resume the engine.
                engineOpCanceller.CancelAsync();

                if (BackupDBRebuilder != null)
                {
                    BackupDBRebuilder.CancelAsync();
                    BackupDBRebuilder.Stop();
                }

                if (SourcedFragsDBRebuilder != null)
                {
                    SourcedFragsDBRebuilder.CancelAsync();
                    SourcedFragsDBRebuilder.Stop();
                }
            }

            // Runs in both modes and takes StopStartSyncRoot itself.
            StopEngineWork();
        }

        private void StopEngineWork()
        {
            lock (StopStartSyncRoot)
            {
                // Everything is asked to cancel before any Stop call below, so no component keeps
                // working unsignalled while an earlier one is being stopped.
                engineOpCanceller.CancelAsync();
                EngineHeartbeater.CancelAsync();

                if (EraseAhead != null)
                    EraseAhead.CancelAsync();

                CancelWorkers();

                // Closed before StopWorkers, the same order Pause uses.
                P2PTransportProxy.Instance.Close();

                // A failure here is logged and does not keep erase-ahead and the workers from
                // being stopped.
                try
                {
                    if (usbDriveWatcher != null)
                    {
                        usbDriveWatcher.Stop();
                        usbDriveWatcher.Dispose();
                    }
                }
                catch (Exception e)
                {
                    LANVADEXLogger.Error(LogKey.MasterEngine, "Error in  engine OnStop", e, true);
                }

                if (EraseAhead != null)
                    EraseAhead.Stop();

                // Closes the service listener first, then stops each worker.
                StopWorkers();

                LANVADEXLogger.Info(LogKey.MasterEngine, String.Format("Master engine stopped."));
            }
        }

        public void Pause()
        {
            lock (StopStartSyncRoot)
            {
                // Set first so a StartEngine in progress or a rebuild completion sees the
                // cancellation.
                engineOpCanceller.CancelAsync();
                isPaused = true;

                // Workers are not running in rebuild mode, since the rebuild path either paused
                // them first or never started them, so only the rebuilders are stopped and
                // IsRebuildMode stays set.
                if (IsRebuildMode)
                {
                    if (BackupDBRebuilder != null)
                    {
                        BackupDBRebuilder.CancelAsync();
                        BackupDBRebuilder.Stop();
                    }

                    if (SourcedFragsDBRebuilder != null)
                    {
                        SourcedFragsDBRebuilder.CancelAsync();
                        SourcedFragsDBRebuilder.Stop();
                    }
                }
                else
                {
                    LANVADEXLogger.Debug(LogKey.MasterEngine, String.Format("Pausing the master engine."));

                    CancelWorkers();

                    P2PTransportProxy.Instance.Close();

                    StopWorkers();

                    LANVADEXLogger.Info(LogKey.MasterEngine, String.Format("Master engine paused."));
                }
            }
        }

        public void Resume()
        {
            lock (StopStartSyncRoot)
            {
                // Cleared before the corruption check, so a resume that ends in a rebuild is
                // reported in heartbeats as not paused but in rebuild mode.
                isPaused = false;

                // Clears the cancellation left by Pause so that the lineage step in
                // InitializeEngine and later rebuild completions are not treated as cancelled.
                engineOpCanceller.Reset();

                // When this returns true, AreCorruptDBs has already started a rebuilder; workers
                // stay down until that rebuild's completion calls Resume again.
                if (AreCorruptDBs())
                    return;

                // Repeats the full start-up checks, including directory verification and lineage,
                // before a fresh worker set is built.
                InitializeEngine();
                InitWorkers();
                StartWorkers();

                LANVADEXLogger.Info(LogKey.MasterEngine, String.Format("Master engine resumed."));
            }
        }

        /*PRIVATE METHODS*/
        #region Rebuild Database
        private void worker_OnCorruptClientDatabase(object sender, CorruptClientDBEventArgs e)
        {
            // Test and set share the lock, so two workers reporting at once cannot both start a
            // rebuild.
            lock (RebuildSyncRoot)
            {
                if (HasRebuildProcessBeenStarted)
                    return;

                HasRebuildProcessBeenStarted = true;
            }

            // Pause runs on a pool thread because this handler fires on a worker's thread, and
            // Pause stops that same worker. The canceller Pause set is reset once the workers have
            // stopped, so DBRebuilder_OnRebuildComplete resumes the engine when the rebuild completes.
            if (e.DatabaseType == typeof(BackupDatabase))
                ThreadPoolWrapper.QueueWithCatch(() => { Pause(); engineOpCanceller.Reset(); RunBackupDBRebuilderAsync(); });

            if (e.DatabaseType == typeof(FragsDatabase))
                ThreadPoolWrapper.QueueWithCatch(() => { Pause(); engineOpCanceller.Reset(); RunSourcedFragsDBRebuilderAsync(); });
        }

        /// <summary>
        /// Creates a new backup database rebuilder each time and hooks its completion to
        /// DBRebuilder_OnRebuildComplete, which resumes the engine.
        /// </summary>
        private void RunBackupDBRebuilderAsync()
        {
            IsRebuildMode = true;
            BackupDBRebuilder = new BackupDatabaseRebuilder();
            BackupDBRebuilder.OnRebuildComplete += DBRebuilder_OnRebuildComplete;
            BackupDBRebuilder.Start();
        }

        /// <summary>
        /// Same as RunBackupDBRebuilderAsync, for the sourced frags database.
        /// </summary>
        private void RunSourcedFragsDBRebuilderAsync()
        {
            IsRebuildMode = true;
            SourcedFragsDBRebuilder = new SourcedFragsDatabaseRebuilder();
            SourcedFragsDBRebuilder.OnRebuildComplete += DBRebuilder_OnRebuildComplete;
            SourcedFragsDBRebuilder.Start();
        }

        private void DBRebuilder_OnRebuildComplete(object sender, EventArgs e)
        {
            // A pending cancellation means Stop or Pause ran during the rebuild, so the engine
            // stays down; otherwise the rebuild flags are cleared and the engine resumed.
            if (!engineOpCanceller.IsCancellationPending)
            {
                IsRebuildMode = false;
                HasRebuildProcessBeenStarted = false;

                engineOpCanceller.Reset();
                Resume();
            }
        }
        #endregion Rebuild Database
        private void DelayedStart(object sender, ElapsedEventArgs e)
        {
            // Stopped and disposed on the first tick so DelayedStart, and with it StartEngine,
            // runs only once.
            delayedStartTimer.Stop();
            delayedStartTimer.Close();
            delayedStartTimer.Dispose();

            StartEngine();
        }

        private void StartEngine()
        {
            DriverHelper.Register();

            // Lowers the whole service process to idle priority before any engine work begins.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Idle;

            // Stop may run during the four-minute delay; its cancellation keeps the engine from
            // starting afterward.
            if (engineOpCanceller.IsCancellationPending)
                return;

            LANVADEXLogger.Debug(LogKey.MasterEngine, String.Format("Starting Master engine."));

            // When a rebuild is needed, only erase-ahead and the heartbeat start here;
            // InitializeEngine and the workers wait until the rebuild completes and Resume runs.
            if (AreCorruptDBs())
            {
                EraseAhead = new EraseAheadThread();
                EraseAhead.Start();

                LANVADEXLogger.Debug(LogKey.MasterEngine, String.Format("Starting heartbeater"));
                HeartbeatTimer.Elapsed += HeartbeatTimer_Elapsed;
                HeartbeatTimer.Start();

                return;
            }

            InitializeEngine();

            // Checked again because Stop may have run while InitializeEngine was working.
            if (engineOpCanceller.IsCancellationPending)
                return;

            lock (StopStartSyncRoot)
            {
                // Erase-ahead starts after the workers are built and before they are started.
                InitWorkers();

                EraseAhead = new EraseAheadThread();
                EraseAhead.Start();

                StartWorkers();

                LANVADEXLogger.Debug(LogKey.MasterEngine, String.Format("Starting heartbeater"));
                HeartbeatTimer.Elapsed += HeartbeatTimer_Elapsed;
                HeartbeatTimer.Start();

                LANVADEXLogger.Info(LogKey.MasterEngine, String.Format("Started Master engine"));
            }
        }

        private bool AreCorruptDBs()
        {
            // A rebuild left unfinished by an earlier run is restarted before any update is tried.
            // The backup database is checked first, so at most one rebuilder starts per call.
            if (BackupDatabase.RebuildInProgress())
            {
                RunBackupDBRebuilderAsync();
                return true;
            }
            
            if (FragsDatabase.RebuildInProgress())
            {
                RunSourcedFragsDBRebuilderAsync();
                return true;
            }
            
            // With a cancellation pending, the database update is skipped and false returned.
            if (engineOpCanceller.IsCancellationPending)
                return false;

            try
            {
                // A corrupt-database exception from the update picks the rebuilder by database
                // type; one naming any other type ends in false.
                DatabaseUpdater.UpdateDatabases();
            }
            catch (CorruptClientDatabaseException ex)
            {
                if (ex.DatabaseType == typeof(BackupDatabase))
                {
                    RunBackupDBRebuilderAsync();
                    return true;
                }

                if (ex.DatabaseType == typeof(FragsDatabase))
                {
                    RunSourcedFragsDBRebuilderAsync();
                    return true;
                }
            }
            return false;
        }

        private void CheckReferralToken()
        {
            try
            {
                // The token file is deleted before the upload, so a failed upload is not retried
                // on a later start.
                if (ReferralLoaderHelper.TokenExists())
                {
                    var token = ReferralLoaderHelper.ReadToken();
                    ReferralLoaderHelper.DeleteToken();

                    // ReadToken gives -1 for a missing file and 0 for unparsable text, so only a
                    // positive value is uploaded.
                    if (token > 0)
                    {
                        ReferralLoaderHelper.UploadPartnerID(token);
                    }

                    LANVADEXLogger.Info(LogKey.MasterEngine, "Uploaded partnerID and deleted token.");
                }

                // Any running loader process is killed, and only when one was found is the
                // uninstall launched.
                if (ReferralLoaderHelper.StopLoader())
                {
                    ReferralLoaderHelper.UninstallLoader();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the upload, is logged and does not affect
                // start-up, which continues on other threads.
                LANVADEXLogger.Error(LogKey.MasterEngine, "Error uploading referral token.", ex, true);
            }
        }

        private void InitializeEngine()
        {
            try
            {
                // Most steps catch and log their own errors; an exception escaping a step skips
                // the steps after it, including the P2P restart hookup.
                SetupBackupPrivileges();

                DeleteDeadDirs();

                VerifyDirectoryStructure();

                SetDirectoryPermissions();

                VerifyNonDuplicateData();

                ClientSourceFile.DeleteCorruptResumedFiles();

                ClientSourceFile.DeleteBadErasuredFiles();

                // Lineage has its own catch so that its failure still lets the P2P handler be
                // attached.
                try
                {
                    ClientSourceFile.InitializeLineage(engineOpCanceller);
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.Lineage, "Error during init lineage.", ex);
                }

                // InitializeEngine also runs on every Resume, so the handler is taken off before it
                // is added, leaving one.
                P2PTransportProxy.Instance.NeedToRestart -= new EventHandler<EventArgs>(Instance_NeedToRestart);
                P2PTransportProxy.Instance.NeedToRestart += new EventHandler<EventArgs>(Instance_NeedToRestart);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Unknown master engine initialization error", ex);
            }
        }

        /// <summary>
        /// Raised by the P2P transport; the engine responds by stopping the backup service.
        /// </summary>
        private void Instance_NeedToRestart(object sender, EventArgs e)
        {
            ServiceOperations.StopBackupService();
        }

        private void DeleteDeadDirs()
        {
            // Each file delete is tried separately; if listing a drive's outgoing directory fails,
            // that drive's processing directory is left in place and the loop moves on.
            foreach (var drive in LocalMachine.LifeboatDrives)
            {
                try
                {
                    foreach (var file in IO.Directory.GetFiles(drive.BackupLocalOutgoingDir(CurrentConfig.Instance.MachineStorageName)))
                    {
                        try
                        {
                            IO.File.Delete(file);
                        }
                        catch { }
                    }

                    // Deletes the whole processing directory recursively.
                    IO.Directory.Delete(drive.BackupLocalProcessingDir(CurrentConfig.Instance.MachineStorageName), true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs on a pool thread at Start, so USB events are watched and the feature status and
        /// default includes are set during the four-minute delay.
        /// </summary>
        private void ImmediateStartUp()
        {
            try
            {
                LANVADEXLogger.Info(LogKey.Backup, string.Format("Machine Hardware Rating is: {0}", LocalMachine.HardwareRating));
                LANVADEXLogger.Info(LogKey.Backup, string.Format("Machine Perf Mulitplier is: {0}", LocalMachine.PerfMultiplier));
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Backup, "Can't get hardware rating", ex);
            }
            HookUpUSBListener();

            UpdateCurrentFeatureStatus();

            InitDefaultIncludes();
        }

        private void HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopped while the beat runs and restarted in finally, so beats never overlap,
                // the next one is counted from the end of this one, and an exception still
                // restarts the timer.
                HeartbeatTimer.Stop();

                EngineHeartbeater.Heartbeat(isPaused, IsRebuildMode);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Backup, "error during heartbeat.", ex);
            }
            finally
            {
                // The first beat fires after 1000 ms; from then on the interval is 600000 ms.
                if (HeartbeatTimer.Interval != HeartBeatMinutes * 60 * 1000)
                    HeartbeatTimer.Interval = HeartBeatMinutes * 60 * 1000;
                HeartbeatTimer.Start();
            }
        }

        private static void InitDefaultIncludes()
        {
            try
            {
                foreach (var drive in LocalMachine.LifeboatDrives)
                {
                    // Drives that already have an include data file are skipped, so defaults go
                    // only to drives without one and an existing list is left as it is.
                    if (File.Exists(SOLROTIA.IncludeExclude.DataFile.IncludeDataFile.GetFilePath(drive.VolumeSerialNumber)))
                        continue;

                    foreach (var folder in new MyFoldersList(drive.Caption))
                    {
                        // Each default path is the drive caption followed by a folder entry from
                        // MyFoldersList.
                        DataFileHelper.Include(new TargetState(drive.Caption + folder, drive.VolumeSerialNumber));
                    }

                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Backup, "Error initializing system exlcude and default includes.", ex);
            }
        }

        private static void EnsureDatabases()
        {
            // Backup and frags databases are not recreated while a rebuild is in progress, so
            // AreCorruptDBs still finds and restarts that rebuild.
            if (!BackupDatabase.Exists() && !BackupDatabase.RebuildInProgress())
                BackupDatabase.CreateDatabase();

            if (!MessagingDatabase.Exists())
                MessagingDatabase.CreateDatabase();

            if (!FragsDatabase.Exists() && !FragsDatabase.RebuildInProgress())
                FragsDatabase.CreateDatabase();

            if (!LineageDatabase.Exists())
                LineageDatabase.CreateDatabase();
        }

        private static void UpdateCurrentFeatureStatus()
        {
            try
            {
                // Uses its own canceller, so an engine Stop or Pause does not cancel this lookup.
                EngineState.Instance.CurrentFeatureStatus = AccountStatusRuleEngine.GetFeatures(AccountStatusCache.CachedStatus, new OperationCanceller());
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Backup, "Error setting state based on account status.", ex);
            }
        }

        private static void VerifyNonDuplicateData()
        {
            try
            {
                // Scans with a fresh Pauser and canceller, so the scan is not tied to the engine's
                // pause or stop.
                var monitor = new VerifyDataMonitor(new Pauser(), new OperationCanceller());

                monitor.Scan();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Backup, "Error verifying duplicates.", ex);
            }
        }

        static void VerifyDirectoryStructure()
        {
            try
            {
                // The drive table is refreshed first so that the verification below sees the
                // current drives.
                LocalMachine.LifeboatDriveLoop(new DriveTableUpdater(forRebuild: false));

                int MaxFragsPossible = ErasureCodeCounts.MaxFragsPossible;

                List<ILifeboatDrive> unconfiguredDrives = DirVerification.VerifyBackupStructureAndDrives(CurrentConfig.Instance.MachineStorageName);

                // Each drive returned is marked unusable in memory and in the Drives table: a
                // record is inserted when none exists for its volume serial number, otherwise
                // updated with its current letter.
                if (unconfiguredDrives != null)
                {
                    foreach (ILifeboatDrive drive in unconfiguredDrives)
                    {
                        LocalMachine.SetDriveUnusable(drive.VolumeSerialNumber);

                        var driveRecord = Drives.SelectByVSN(drive.VolumeSerialNumber, false);

                        if (driveRecord == null)
                        {
                            driveRecord = new Drives();
                            driveRecord.Letter = drive.Caption;
                            driveRecord.VSN = drive.VolumeSerialNumber;
                            driveRecord.State = Drives.DriveState.Unusable;
                            driveRecord.Insert(false);
                        }
                        else
                        {
                            driveRecord.Letter = drive.Caption;
                            driveRecord.State = Drives.DriveState.Unusable;
                            driveRecord.Update(false);
                        }
                    }
                }

                // Restore folders and drop boxes are checked after drive states are settled; the
                // drop-box check is given MaxFragsPossible.
                DirVerification.VerifyRestoreStructure(CurrentConfig.Instance.MachineStorageName);

                DirVerification.VerifyDropBoxes(MaxFragsPossible, CurrentConfig.Instance.MachineStorageName);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Error verifying directory structure", ex, true);
            }
        }

        static void SetDirectoryPermissions()
        {
            try
            {
                foreach (var drive in LocalMachine.LifeboatDrives)
                {
                    drive.EnsurePermissions(CurrentConfig.Instance.MachineStorageName);
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Error setting directory permissions", ex, true);
            }
        }

        private void SetupBackupPrivileges()
        {
            try
            {
                // Enables the backup privilege for the process; a failure is logged and start-up
                // goes on.
                Win32_Privileges.ModifyPrivilege("SeBackupPrivilege", true);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Error SetupBackupPrivileges", ex, true);
            }
        }

        private void HookUpUSBListener()
        {
            try
            {
                // Created only here; StopEngineWork stops and disposes it, and a failed hookup is
                // only logged.
                usbDriveWatcher = new USBDriveWatcher();
                usbDriveWatcher.HookUpUSBListener();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Hooking up usb device listener", ex, true);
            }
        }

        private void InitWorkers()
        {
            // Rebuilt from scratch on each start and resume, so the corruption handler is attached
            // once to each fresh instance.
            Workers.Clear();

            Workers.Add(new DataMaintenanceTasksThread());
            Workers.Add(new ProfileThread());

            var backupAndScanAdmin = new BackupAndScanAdmin();
            Workers.Add(backupAndScanAdmin);

            Workers.Add(new TransferController(TransferThreadCount));
            Workers.Add(new SOLROTIA.Backup.Thread.BookkeepingTasksThread());
            Workers.Add(new P2PEventHandler());

            // The local listener is given the backup-and-scan worker and is opened in
            // StartWorkers.
            SOLROTIAServiceListener = new LocalServiceListener(backupAndScanAdmin);

            foreach (var worker in Workers)
            {
                worker.OnCorruptClientDatabase += worker_OnCorruptClientDatabase;
            }
        }

        private void StartWorkers()
        {
            // Opened before the workers start; InitWorkers must have run first, or the listener is
            // null.
            SOLROTIAServiceListener.Open();

            if (Workers != null)
            {
                foreach (var worker in Workers)
                {
                    worker.Start();
                }
            }
        }

        private void StopWorkers()
        {
            // The null checks let this run even when the engine never built its workers, as when
            // start-up went straight into a rebuild.
            if (SOLROTIAServiceListener != null)
                SOLROTIAServiceListener.Close();

            if (Workers != null)
            {
                foreach (var worker in Workers)
                {
                    worker.Stop();
                }
            }
        }

        private void CancelWorkers()
        {
            if (Workers != null)
            {
                foreach (var worker in Workers)
                {
                    worker.CancelAsync();
                }
            }
        }

        /// <summary>
        /// OnPowerEvent control handler.
        /// </summary>
        /// <param name="powerStatus">A PowerBroadcastStatus object which indicates the PowerEvent.</param>
        public void OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Routine status changes are not logged; every other event is.
            if (powerStatus != PowerBroadcastStatus.PowerStatusChange &&
                powerStatus != PowerBroadcastStatus.BatteryLow &&
                powerStatus != PowerBroadcastStatus.OemEvent &&
                powerStatus != PowerBroadcastStatus.QuerySuspend &&
                powerStatus != PowerBroadcastStatus.QuerySuspendFailed &&
                powerStatus != PowerBroadcastStatus.ResumeAutomatic)
            {
                LANVADEXLogger.Info(LogKey.MasterEngine, String.Format("Power Event - {0}", powerStatus.ToString()));
            }

            // After any resume from suspend the P2P proxy is closed, including on ResumeAutomatic,
            // which is not logged above.
            if (powerStatus == PowerBroadcastStatus.ResumeAutomatic ||
                powerStatus == PowerBroadcastStatus.ResumeCritical ||
                powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                LANVADEXLogger.Info(LogKey.P2P, "Closing afe proxy on resume suspend event.");
                P2PTransportProxy.Instance.Close();
                LANVADEXLogger.Info(LogKey.P2P, "Closing afe proxy on resume suspend event COMPLETE.");
            }
        }
    }
}
