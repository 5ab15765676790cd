using System;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Shared.Stats;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    /// <summary>
    /// Reports once a day how many storage machines were expected to answer the stored-frag
    /// verification (RSV) in the last day and how many did.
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
            var stats = new RSVStatsDTO
            {
                TotalReconciledExpected = StorageMachineList.GetExpectedVerifedCount(since, Canceller),
                TotalReconciledActual = StorageMachineList.GetActualVerifiedCount(since, Canceller)
            };
            using (var proxy = new StatsProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                proxy.UploadRSVStats(stats);
                return proxy.Success;
            }
        }
    }
}
