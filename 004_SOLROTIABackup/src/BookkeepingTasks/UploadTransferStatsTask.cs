/*
 * Uploads transfer statistics every hour. It takes the send-package stats and the receive stats
 * from their aggregators, which read and reset them in one call, and uploads each set through its
 * own stats proxy built with the machine's configured credentials. The last-upload time is held
 * only in memory and starts at construction time, so the first upload comes one interval after the
 * task is created. Run always returns true.
 */
using System;
using SOLROTIA.Common;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Stats;
using SOLROTIA.Shared.Stats;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    public class UploadTransferStatsTask : ScheduledTask
    {
        public override string Name
        {
            get { return "UploadTransferStatsTask"; }
        }

        /// <summary>
        /// Not persisted, so after every restart the first upload waits a full hour.
        /// </summary>
        private DateTime LastTransferStatsUpload = DateTime.Now;

        public UploadTransferStatsTask(OperationCanceller oc) : base(oc) { }

        public override DateTime GetNextRun()
        {
            return LastTransferStatsUpload.Add(Globals.UploadTransferStatsInterval);
        }

        public override bool Run()
        {
            LANVADEXLogger.Debug(LogKey.BackupMonitor, "Uploading transfer stats.");

            // The aggregator resets its counters as they are read, so each upload covers only the
            // activity since the previous call.
            SendPackageStatsDTO sendStats = SendPackagesStatsAggregator.Instance.GetStatsToUploadAndReset(Canceller);
            using (var stats = new StatsProxyWrapper(new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword)))
            {
                stats.UploadSendPackageStats(sendStats);
            }
            LANVADEXLogger.Debug(LogKey.StatsCheck, sendStats.ToString());

            LANVADEXLogger.Debug(LogKey.BackupMonitor, "Uploading receive stats.");

            // Read and reset together, like the send stats above.
            ReceivePackageStatsDTO receiveStats = P2PTransportProxyStatsAggregator.Instance.GetAndResetReceiveSpeed();
            using (var stats = new StatsProxyWrapper(new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword)))
            {
                stats.UploadReceivePackageStats(receiveStats);
            }
            
            // Set after both uploads, so the next run is measured from when this one finished.
            LastTransferStatsUpload = DateTime.Now;
            return true;
        }
    }
}
