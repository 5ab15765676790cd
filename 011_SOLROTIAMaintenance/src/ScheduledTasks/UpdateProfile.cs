using System;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Maintenance.ScheduledTasks
{
    /// <summary>
    /// Sends the machine and drive profile to the control server (ProfileUpdate.HardwareProfile),
    /// at start and then once every ProfileUpdateInterval.
    /// </summary>
    public class UpdateProfile : ScheduledTask
    {
        private readonly ProfileUpdate _profileUpdate;
        private DateTime _lastRun = DateTime.MinValue;

        public override string Name
        {
            get { return "UpdateProfile"; }
        }

        public UpdateProfile(OperationCanceller oc)
            : base(oc)
        {
            _profileUpdate = new ProfileUpdate(oc);
        }

        public override DateTime GetNextRun()
        {
            return _lastRun.Add(Globals.ProfileUpdateInterval);
        }

        public override bool Run()
        {
            _profileUpdate.HardwareProfile();

            if (!IsCancellationPending)
                _lastRun = DateTime.Now;

            return true;
        }
    }
}
