using System;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Frags;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    /// <summary>
    /// Asks the control server which storage machines are online and counts a missed check for
    /// each of ours that is not (StorageMachineUpdater.UpdateOnlineCheck), every six hours.
    /// </summary>
    public class VerifyStorageMachines : IntervalTask
    {
        public VerifyStorageMachines(OperationCanceller oc)
            : base(oc, TimeSpan.FromHours(6))
        {
        }

        protected override bool RunOnce()
        {
            Guid[] online;
            using (var proxy = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                online = proxy.GetAllCurrentStorageTargetsOnline();
                if (!proxy.Success || online == null)
                    return false;
            }
            // With none online, no storage name matches: every storage machine missed this check
            // (UpdateOnlineCheck takes no empty list).
            StorageMachineUpdater.UpdateOnlineCheck(online.Length > 0 ? online : new[] { Guid.Empty }, Canceller);
            return true;
        }
    }
}
