using System;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Maintenance.RSV;
using SOLROTIA.Shared.Stats;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    /// <summary>
    /// Reports once a day what the stored-frag verification (RSV) answers reconciled, and how many
    /// storage machines were expected to answer in the last day and how many did.
    /// </summary>
    public class UploadRSVStats : IntervalTask
    {
        public UploadRSVStats(OperationCanceller oc)
            : base(oc, TimeSpan.FromDays(1))
        {
        }

        protected override bool RunOnce()
        {
            DateTime since = DateTime.Now.AddDays(-1);
            // The totals RSVResponseHandler added up since the last upload, with the counts.
            RSVStatsDTO stats = RSVStatCollector.GetStatsAndReset();
            stats.TotalReconciledExpected = StorageMachineList.GetExpectedVerifedCount(since, Canceller);
            stats.TotalReconciledActual = StorageMachineList.GetActualVerifiedCount(since, Canceller);
            using (var proxy = new StatsProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                proxy.UploadRSVStats(stats);
                return proxy.Success;
            }
        }
    }
}
