using System;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    /// <summary>
    /// Sends the engine's log files to the control server's log service once a day.
    /// </summary>
    public class UploadLogsTask : IntervalTask
    {
        public UploadLogsTask(OperationCanceller oc)
            : base(oc, TimeSpan.FromDays(1))
        {
        }

        protected override bool RunOnce()
        {
            var failed = UploadLogs.UploadAll(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword, Paths.LogPath);
            return failed.Count == 0;
        }
    }
}
