using System;
using System.Diagnostics;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProxyWrapper;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    /// <summary>
    /// Once a day times a 1 MB upload and download to the control server's speed test service and
    /// reports the speeds (KB/s).
    /// </summary>
    public class ServerSpeedTest : IntervalTask
    {
        private const int TestSize = 1048576;

        public ServerSpeedTest(OperationCanceller oc)
            : base(oc, TimeSpan.FromDays(1))
        {
        }

        protected override bool RunOnce()
        {
            using (var proxy = new SpeedTestWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                Stopwatch timer = Stopwatch.StartNew();
                proxy.UploadTest(new byte[TestSize]);
                int upload = KBPerSecond(timer);
                if (!proxy.Success)
                    return false;

                timer = Stopwatch.StartNew();
                proxy.DownloadTest(TestSize);
                int download = KBPerSecond(timer);
                if (!proxy.Success)
                    return false;

                proxy.UpdateBandwidthSpeeds(upload, download);
                return proxy.Success;
            }
        }

        private static int KBPerSecond(Stopwatch timer)
        {
            return (int)(TestSize / 1024 / Math.Max(timer.Elapsed.TotalSeconds, 0.001));
        }
    }
}
