/*
 * Runs backup-set change scans on a background thread. A full scan runs five monitors in a fixed
 * order, and a new-files scan runs a fresh NewFileMonitor alone. All the monitors share one Pauser
 * and the canceller, so PauseAsync and Resume on this class reach each of them. The Find methods
 * start a lowest-priority thread on FindBackupSetChanges, which sets IsBusy for the run. That run
 * raises ScanComplete on that thread when it ends, whether it succeeds or fails. A corrupt client
 * database is reported through OnCorruptClientDatabase rather than by stopping the scan.
 */
using System;
using System.Threading;
using SOLROTIA.Common;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using System.Collections.Generic;

namespace SOLROTIA.Backup.Scan
{
    public class MonitorManager : CancellableObject, IPausable
    {
        readonly List<BackupSetMonitor> monitors;
        Pauser pauser = new Pauser();
        #region ctors
        public MonitorManager(OperationCanceller opCanceller)
            : base(opCanceller)
        {
            // ScanAll runs these in list order: deleted/renamed/moved first, then new, modified,
            // excluded and unavailable files.
            monitors = new List<BackupSetMonitor> { 
                new DeletedRenamedMovedMonitor(pauser,opCanceller),
                new NewFileMonitor(pauser,opCanceller),
                new ModifiedFileMonitor(pauser,opCanceller),
                new ExcludedFileMonitor(pauser,opCanceller),
                new UnavailableFileMonitor(pauser,opCanceller)};
        }
        #endregion

        #region public vars
        /// <summary>
        /// Set and cleared by FindBackupSetChanges on the worker thread; the Find methods return
        /// without starting a thread while it is true.
        /// </summary>
        public bool IsBusy { get; private set; }
        #endregion
        #region events
        /// <summary>
        /// Event fires when the entire set of scanners have completed
        /// </summary>
        public event EventHandler<EventArgs> ScanComplete;
        /// <summary>
        /// Event fires when the database in the client folder is corrupt.
        /// </summary>
        public event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;
        #endregion
        #region public methods
        /// <summary>
        /// Interrupt, join and Abort the monitor thread
        /// </summary>
        /// <param name="timeoutMS"></param>
        public void InterruptJoinAbort(int timeoutMS)
        {
            // actionThread is null until one of the Find methods has run, so this does nothing
            // before the first scan.
            if (actionThread != null)
            {
                actionThread.Interrupt();

                // The thread gets timeoutMS milliseconds to finish after the interrupt, and it is
                // aborted only if it is still running then.
                if(!actionThread.Join(timeoutMS))
                {

                    actionThread.Abort();
                    LANVADEXLogger.Warn(LogKey.BackupProcess, "MonitorManager aborted.");
                }
            }
        }
        public bool IsPaused {get{return pauser.IsPaused;}}
        public void PauseAsync()
        {
            LANVADEXLogger.Debug(LogKey.COMMON, string.Format("Pausing MonitorManager"));
            pauser.SetPause();
            
        }
        /// <summary>
        /// Resume by turning off busy wait
        /// </summary>
        public void Resume()
        {
            LANVADEXLogger.Debug(LogKey.COMMON, string.Format("Resuming MonitorManager"));
            pauser.Resume();
        }
        public void FindBackupSetChangesAsync()
        {
            if (IsBusy) return;
            actionThread = new System.Threading.Thread(FindBackupSetChanges);
            actionThread.Priority = ThreadPriority.Lowest;
            actionThread.Name = "Find Backup Set Changes Async";

            // The boxed false tells FindBackupSetChanges to run ScanAll, and FindNewFilesAsync
            // passes true for ScanNew.
            actionThread.Start(false);
        }
        public void FindNewFilesAsync()
        {
            if (IsBusy) return;
            actionThread = new System.Threading.Thread(FindBackupSetChanges);
            actionThread.Priority = ThreadPriority.Lowest;
            actionThread.Name = "Find New Files Async";

            actionThread.Start(true);
        }
        #endregion
        #region private stuff
        System.Threading.Thread actionThread;
        // Ran in new thread
        public void FindBackupSetChanges(object scanOnlyNew)
        {
            try
            {
                // The argument must be a boxed bool, because the cast throws for any other value.
                IsBusy = true;
                if ((bool)scanOnlyNew)
                    ScanNew();
                else
                    ScanAll();
            }
            finally
            {
                // Runs even if a scan throws, so IsBusy is cleared and ScanComplete still fires;
                // subscribers get null event args.
                IsBusy = false;
                if (ScanComplete != null)
                    ScanComplete(this, null);
            }
        }
        void ScanAll()
        {
            int fileCount = 0;
            // Cancellation is checked only between monitors, and a running monitor is not stopped
            // here.
            foreach (var monitor in monitors)
            {
                if (IsCancellationPending)
                    break;
                // Calls CheckWait on the shared pauser before each monitor starts.
                pauser.CheckWait();
                try
                                    {
                        DateTime start = DateTime.Now;
                        LANVADEXLogger.Debug(LogKey.UnexpectedException, string.Format("Begin {0}", monitor.GetType().Name));
                        fileCount = monitor.Scan();
                        LANVADEXLogger.Debug(LogKey.BackupScan, string.Format("{0} scanner - {1} to scan {2:#,#0} files", monitor.GetType().Name, (DateTime.Now.Subtract(start)), fileCount));
                    }
                catch (CorruptClientDatabaseException corE)
                {
                    // A corrupt database raises the event and the loop moves on to the next
                    // monitor. Any other exception is logged, and the loop also moves on.
                    if (OnCorruptClientDatabase != null)
                        OnCorruptClientDatabase(this, new CorruptClientDBEventArgs(corE));
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("Error in {0}", monitor.GetType().Name), ex, true);
                    
                }
            }
        }
        void ScanNew()
        {
            // A new NewFileMonitor is built on each call instead of reusing the one in monitors,
            // though it shares the same pauser and canceller.
            var monitor = new NewFileMonitor(pauser, Canceller);
              
            try
            {
                DateTime start = DateTime.Now;
                LANVADEXLogger.Debug(LogKey.UnexpectedException, string.Format("Begin {0}", monitor.GetType().Name));
                int fileCount = monitor.Scan();
                LANVADEXLogger.Debug(LogKey.BackupScan, string.Format("{0} scanner - {1} to scan {2:#,#0} files", monitor.GetType().Name, (DateTime.Now.Subtract(start)), fileCount));
            }
            catch (CorruptClientDatabaseException corE)
                            {
                    if (OnCorruptClientDatabase != null)
                        OnCorruptClientDatabase(this, new CorruptClientDBEventArgs(corE));
                }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, string.Format("Error in {0}", monitor.GetType().Name), ex, true);

            }
        }

        #endregion
    }
}
