/*
 * Tracks storage peers that have an outstanding RSV request, together with the time each request
 * was sent. Sending a request and receiving a response are also recorded through
 * StorageMachinesHelper. A response inserts the peer's frag descriptions under its storage machine
 * ID. An entry older than 600 seconds counts as expired: IsPeerPending reports it as not pending,
 * and RemoveExpiredPeers drops it. Members that modify the dictionary or look up a peer lock a
 * static object shared by all instances, while GetNumPeerSlotsOpen and Except read the dictionary
 * without that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Maintenance.DatabaseRecovery.SourcedFrags
{
    class RSVPeerTracker : CancellableObject
    {
        public const int MaxConcurrentPeers = 50;

        private const int TimeoutSeconds = 600;

        /// <summary>
        /// Set at construction and again on each response, so it measures quiet time since the last
        /// reply.
        /// </summary>
        public DateTime LastResponse { get; private set; }

        //Key contains the guid of the target system.
        private Dictionary<Guid, DateTime> CurrentPeers = new Dictionary<Guid, DateTime>();

        public RSVPeerTracker(OperationCanceller oc) : base(oc)
        {
            LastResponse = DateTime.Now;
        }

        private static object CurrentPeerSync = new object();

        public int GetNumPeerSlotsOpen()
        {
            // For example, 12 tracked peers leave 50 - 12 = 38 slots open.
            return MaxConcurrentPeers - CurrentPeers.Count;
        }

        public IEnumerable<Guid> Except(IEnumerable<Guid> listToCompare)
        {
            return listToCompare.Except(CurrentPeers.Keys);
        }

        public bool IsPeerPending(Guid peer)
        {
            lock (CurrentPeerSync)
            {
                if (CurrentPeers.ContainsKey(peer))
                {
                    // A request sent 300 seconds ago is still pending, while one sent 700 seconds
                    // ago is past the 600-second window and returns false.
                    return CurrentPeers[peer].AddSeconds(TimeoutSeconds) > DateTime.Now;
                }
                return false;
            }
        }

        public void UpdateRequestSent(Guid peer)
        {
            lock (CurrentPeerSync)
            {
                StorageMachinesHelper.SetRSVRequestSent(peer, Canceller, true);

                // A re-send to a peer that is still tracked restarts its timeout instead of adding
                // a duplicate key.
                if (CurrentPeers.ContainsKey(peer))
                {
                    // timeout occurred, update the dictionary.
                    CurrentPeers[peer] = DateTime.Now;
                }
                else
                {
                    CurrentPeers.Add(peer, DateTime.Now);
                }
            }
        }

        internal void UpdateResponseReceived(Guid peer, FragDescriptionList2 frags)
        {
            lock (CurrentPeerSync)
            {
                // The peer is removed first, so its slot frees up before the database writes run.
                CurrentPeers.Remove(peer);
                LastResponse = DateTime.Now;
                int storageMachineID = StorageMachineList.SelectMachineIDByStorageName(peer, new OperationCanceller(), true);

                SourcedFragsHelper.InsertOrIgnoreFragDescriptions(frags, storageMachineID, Canceller, true);

                StorageMachinesHelper.SetRSVResponseReceived(peer, Canceller, true);
            }
        }

        public void RemoveExpiredPeers()
        {
            lock (CurrentPeerSync)
            {
                // ToArray takes a snapshot, so entries can be removed without changing the
                // dictionary while it is being enumerated.
                var expiredPeers = CurrentPeers.Where(p => p.Value.AddSeconds(TimeoutSeconds) < DateTime.Now).ToArray();
                foreach (var peer in expiredPeers)
                {
                    CurrentPeers.Remove(peer.Key);
                }
            }
        }
    }
}
