using System;
using SOLROTIA.Common;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Logging;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;

namespace SOLROTIA.Maintenance.ScheduledTasks
{
    /// <summary>
    /// Asks each storage machine that has not answered an RSV request for RSVRequestInterval to
    /// verify the frags we have sourced to it. The request carries the hash of our list; the
    /// storage machine answers (RSVResponseHandler) with a match or its own list.
    /// </summary>
    public class SendRSVRequests : ScheduledTask
    {
        private DateTime _lastRun = DateTime.MinValue;

        public override string Name
        {
            get { return "SendRSVRequests"; }
        }

        public SendRSVRequests(OperationCanceller oc)
            : base(oc)
        {
        }

        public override DateTime GetNextRun()
        {
            return _lastRun.Add(Globals.VerifyStorageTargetsInterval);
        }

        public override bool Run()
        {
            Guid me = CurrentConfig.Instance.MachineStorageName;
            foreach (RSVData machine in StorageMachineList.GetAllByLastRSVResponseDate(DateTime.Now.Subtract(Globals.RSVRequestInterval), Canceller))
            {
                if (IsCancellationPending) { return false; }

                // A request still awaiting its answer is not sent again until it times out.
                if (machine.LastRSVRequest > machine.LastRSVResponse && machine.LastRSVRequest > DateTime.Now.Subtract(Globals.RSVTimeOutInterval))
                    continue;
                // One that timed out gets no answer to release the machine's lock (below).
                if (machine.LastRSVRequest > machine.LastRSVResponse)
                    StorageTargetSync.Instance.ReleaseLock(machine.StorageName);

                string hash = SourcedFragsHelper.GetFragDescriptions(machine.StorageName, Canceller).GetHash();
                // The machine's lock is held from the request until RSVResponseHandler releases it
                // with the answer; a machine a transfer is sending to is passed over.
                if (!StorageTargetSync.Instance.AcquireLock(machine.StorageName))
                    continue;

                using (var conn = new P2PConnection(machine.StorageName, true, RelayMode.Allowed, Canceller, P2PMessageType.RSVRequest))
                {
                    if (conn.IsConnected && conn.SendMessage(new RSVRequestContents(me, me, hash)))
                    {
                        StorageMachinesHelper.SetRSVRequestSent(machine.StorageName, Canceller);
                    }
                    else
                    {
                        StorageTargetSync.Instance.ReleaseLock(machine.StorageName);
                        LANVADEXLogger.Debug(LogKey.RSVRequest, string.Format("RSV request to {0} not sent: {1}", machine.StorageName, conn.ConnectionResult));
                    }
                }
            }
            _lastRun = DateTime.Now;
            return true;
        }
    }
}
