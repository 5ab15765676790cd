using System;
using SOLROTIA.Common;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Maintenance.FileDecay;

namespace SOLROTIA.Maintenance.ScheduledTasks
{
    /// <summary>
    /// Once per FileDecayInterval: takes the control server's frag cleaning instructions and lets
    /// FragCleaner remove the frags and protected files no longer needed.
    /// </summary>
    public class CleanOldFragsAndFiles : ScheduledTask
    {
        private readonly FragCleaner _cleaner;
        private DateTime _lastRun = DateTime.MinValue;

        public override string Name
        {
            get { return "CleanOldFragsAndFiles"; }
        }

        public CleanOldFragsAndFiles(OperationCanceller oc)
            : base(oc)
        {
            _cleaner = new FragCleaner(oc);
        }

        public override DateTime GetNextRun()
        {
            return _lastRun == DateTime.MinValue ? DateTime.MinValue : _lastRun.Add(Globals.FileDecayInterval);
        }

        public override bool Run()
        {
            using (var client = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                _cleaner.UpdateInstructions(client.GetFragCleaningInstructions());
            }
            if (IsCancellationPending) { return false; }

            _cleaner.CleanFragsAsNeeded();

            if (IsCancellationPending) { return false; }
            _lastRun = DateTime.Now;
            return true;
        }
    }
}
