/*
 * Serves local clients with backup status, file-count queries and a scanner pause switch by
 * plugging handler methods into a local service host. Open builds the host, assigns the handlers,
 * then opens it; any error is logged rather than thrown. The query handlers forward to
 * ClientSourceFilesList and turn exceptions into -1 or null, which callers must read as failure.
 * The scanner pause state and its timer are static, so every instance shares them under one lock.
 * A pause starts an hour-long timer that resumes the scanner if no resume request arrives first.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Timers;
using SOLROTIA.Backup.Thread;
using SOLROTIA.Common.DataTypes.FileExplorerDataModel;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.LocalServer.SOLROTIA;
using SOLROTIA.Logging;
using SOLROTIA.Common;
using SOLROTIA.Common.DataTypes;

namespace SOLROTIA.Engine
{
    internal class LocalServiceListener
    {
        /// <summary>
        /// Null until Open gets past constructing the host; Close checks for that.
        /// </summary>
        private SOLROTIALocalServiceHost localServiceHost;
        /// <summary>
        /// Serializes SignalScanner and the timer callback so the pause flag and the scanner calls
        /// stay in agreement.
        /// </summary>
        private static object ScannerPauseSyncRoot = new object();
        private static object BandwidthLimitLock = new object();
        private static bool IsScannerPaused = false;
        /// <summary>
        /// 60 * 1000 * 60 ms is 3,600,000 ms, one hour; the timer is not started here but on the
        /// first pause request.
        /// </summary>
        private static Timer ScannerPausedTimer = new Timer(60 * 1000 * 60); // Every hour
        private BackupAndScanAdmin BackupAndScanAdmin;

        public LocalServiceListener(BackupAndScanAdmin backupAndScanAdmin)
        {
            BackupAndScanAdmin = backupAndScanAdmin;
            // Each constructed listener adds its handler to the shared static timer; Close takes
            // it off again.
            ScannerPausedTimer.Elapsed += ScannerPausedTimer_Elapsed;
        }

        /// <summary>
        /// Exceptions from creating or opening the host are logged and swallowed, so after a failed
        /// Open no requests reach the handlers.
        /// </summary>
        public void Open()
        {
            try
            {
                localServiceHost = new SOLROTIALocalServiceHost();

                // Handlers are assigned before the host opens, so they are in place when it starts
                // taking calls.
                localServiceHost.GetBackupStatusHandler = GetBackupStatus;
                localServiceHost.SignalScannerHandler = SignalScanner;
                localServiceHost.GetProtectedFileCountHandler = GetProtectedFileCount;
                localServiceHost.GetProtectedStatesHandler = GetProtectedState;
                localServiceHost.GetTotalFileCountHandler = GetTotalFileCount;
                localServiceHost.GetUnprotectableFileCountHandler = GetUnprotectableFileCount;
                localServiceHost.GetUnprotectedFileCountHandler = GetUnprotectedFileCount;

                localServiceHost.SetBandwidthLimitsHandler = SetBandwidthLimits;

                localServiceHost.Open();
            }
            catch (Exception exception)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error opening the SOLROTIA local service.", exception);
            }
        }

        /// <summary>
        /// Safe to call when Open failed before the host was created; the handler is removed from
        /// the timer so only the current listener's handler resumes the scanner.
        /// </summary>
        public void Close()
        {
            // Detached before the host closes so this listener's handler can no longer resume the
            // scanner from the shared timer.
            ScannerPausedTimer.Elapsed -= ScannerPausedTimer_Elapsed;
            if (localServiceHost != null)
                localServiceHost.Close();
        }

        private void ScannerPausedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped first because the timer would otherwise fire again every hour; this runs on
            // a thread-pool thread outside the lock.
            ScannerPausedTimer.Stop();
            lock (ScannerPauseSyncRoot)
            {
                // If a resume request already cleared the flag, the timeout does nothing.
                if (IsScannerPaused)
                {
                    LANVADEXLogger.Warn(LogKey.LocalServiceCommandOrigTypeFile, "Pausing scanner has timed out.");
                    IsScannerPaused = false;
                    LANVADEXLogger.Info(LogKey.LocalServiceCommandOrigTypeFile, "Starting the source file monitor.");
                    BackupAndScanAdmin.ResumeScanner();
                }
            }
        }

        /// <summary>
        /// Repeated pause requests while paused do not restart the timer, so the hour counts from
        /// the first pause: pausing at 0 and again at 30 minutes still times out at 60 minutes.
        /// </summary>
        private void SignalScanner(bool pause)
        {
            try
            {
                lock (ScannerPauseSyncRoot)
                {
                    if (pause && !IsScannerPaused)
                    {
                        LANVADEXLogger.Info(LogKey.LocalServiceCommandOrigTypeFile, "Stopping the source file monitor.");
                        BackupAndScanAdmin.PauseScannerIfRunning();
                        IsScannerPaused = true;
                        ScannerPausedTimer.Start();
                    }
                    else if (!pause && IsScannerPaused)
                    {
                        // The timer is stopped before resuming so it cannot later report a timeout
                        // for a pause that already ended.
                        ScannerPausedTimer.Stop();
                        IsScannerPaused = false;
                        LANVADEXLogger.Info(LogKey.LocalServiceCommandOrigTypeFile, "Starting the source file monitor.");
                        BackupAndScanAdmin.ResumeScanner();
                    }
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in SignalScanner.", ex);
            }
        }

        private void SetBandwidthLimits(int uploadKbps, int downloadKbps)
        {
            try
            {
                lock (BandwidthLimitLock)
                {
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in SetBandwidthLimits.", ex);
            }
        }

        /// <summary>
        /// Returns -1 on any exception; the three count handlers below follow the same rule.
        /// </summary>
        private static int GetUnprotectedFileCount(string vsn, string folderPath)
        {
            try
            {
                return ClientSourceFilesList.GetUnprotectedFileCount(vsn, folderPath, null);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in GetUnprotectedFileCount.", ex);
                return -1;
            }
        }

        private static int GetProtectedFileCount(string vsn, string folderPath)
        {
            try
            {
                return ClientSourceFilesList.GetProtectedFileCount(vsn, folderPath, null);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in GetProtectedFileCount.", ex);
                return -1;
            }
        }

        private static int GetUnprotectableFileCount(string vsn, string folderPath)
        {
            try
            {
                return ClientSourceFilesList.GetUnprotectableFileCount(vsn, folderPath, null);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in GetUnprotectableFileCount.", ex);
                return -1;
            }
        }

        private static int GetTotalFileCount(string vsn, string folderPath)
        {
            try
            {
                return ClientSourceFilesList.GetTotalFileCount(vsn, folderPath, null);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in GetTotalFileCount.", ex);
                return -1;
            }
        }

        /// <summary>
        /// Returns null instead of a list when the lookup throws.
        /// </summary>
        private static List<FileData> GetProtectedState(IEnumerable<string> fullPaths)
        {
            try
            {
                return ClientSourceFilesList.GetProtectedState(fullPaths, null);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in GetProtectedState.", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the status query throws.
        /// </summary>
        private SimpleBackupStats GetBackupStatus()
        {
            try
            {
                return ClientSourceFilesList.GetSimpleBackupStatus(null);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LocalServiceCommandOrigTypeFile, "Error in GetBackupStatus.", ex);
                return null;
            }
        }
    }
}
