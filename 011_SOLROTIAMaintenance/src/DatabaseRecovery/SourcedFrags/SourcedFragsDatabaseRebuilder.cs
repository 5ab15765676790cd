using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLROTIA.Common;
using SOLROTIA.Config;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.PersistedStore;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.Database;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Logging;
using SOLROTIA.Shared.FragData;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.P2P;
using SOLROTIA.Shared;
using System.Data.SQLite;

namespace SOLROTIA.Maintenance.DatabaseRecovery.SourcedFrags
{
    /// <summary>
    /// This rebuilds the frags database.  It creates a new frags DB and fills in the file description table.  The queues and mapping tables are blank.
    /// </summary>
    public class SourcedFragsDatabaseRebuilder : DatabaseRebuilder
    {

        // The approximate ration of peers that need to respond before we move the database.  Use 85% for defaults all storage machines will respond.
        private const double PeersContactedCompleteRatio = 0.85;

        private readonly RSVPeerTracker PeerTracker;

        private readonly RSVListener Listener;

        /// <summary>
        /// Allows at most 50 send work items at once, matching RSVPeerTracker.MaxConcurrentPeers.
        /// Each slot is released in SendRequestAndUpdateDatbase.
        /// </summary>
        private readonly Semaphore threadaphore = new Semaphore(50, 50);
        private object StartSync = new object();
        /// <summary>
        /// This limit is compared with the run time persisted in CurrentStore, so the time adds up
        /// across restarts.
        /// </summary>
        private static readonly TimeSpan MaxTimeToRun = new TimeSpan(48, 0, 0);
        /// <summary>
        /// If no response has arrived for an hour, the completion ratio is checked even though some
        /// peers are still unasked.
        /// </summary>
        private static readonly TimeSpan RebuildResponseTimeOut = new TimeSpan(1, 0, 0);


        public SourcedFragsDatabaseRebuilder()
            : base("SourcedFragsDatabaseRebuilder")
        {
            PeerTracker = new RSVPeerTracker(ThreadCanceller);
            Listener = new RSVListener(PeerTracker);
        }


        protected override void Rebuild()
        {
            LANVADEXLogger.Warn(LogKey.Archive, "Starting source frags database rebuild process.");

            ProfileUpdate pu = new ProfileUpdate(ThreadCanceller);
            pu.HardwareProfile(false);

            // This count is the denominator for the completion ratio and for the all-responded
            // exit test.
            List<Guid> allStorageTargets = GetAllStorageTargets(CurrentConfig.Instance.MachineStorageName).ToList();

            using (var fragsDb = FragsDatabase.OpenForRebuild())
            {
                foreach (Guid target in allStorageTargets)
                {
                    try
                    {
                        // A constraint violation means the machine is already in the table from an
                        // earlier run. Any other SQLite error aborts the rebuild.
                        StorageMachineUpdater.AddStorageMachine(target, fragsDb);
                    }
                    catch (SQLiteException e)
                    {
                        if(e.ResultCode == SQLiteErrorCode.Constraint)
                        {
                            //Ignore it.  This means we already have this machine.
                            continue;
                        }
                        throw;
                    }
                }
            }


            // Marks the start of the interval that is added to the persisted run time on each
            // pass.
            var runTime = DateTime.Now;

            while (true)
            {

                if (IsCancellationPending) return;

                // With no peers online, the loop waits a minute. runTime is left unchanged, so
                // that minute is counted in the next run-time update.
                if (RSVStorageTargetManager.List.Count == 0)
                {
                    LANVADEXLogger.Warn(LogKey.RSV, "No storage peers online. Waiting a bit.");
                    EngineState.WorkWaitMinutes(1, ThreadCanceller);
                    continue;
                }

                //Remove peers that have not replied.  No need to send requests if we can't hear a response.
                PeerTracker.RemoveExpiredPeers();

                int peerSlotsOpen = PeerTracker.GetNumPeerSlotsOpen();

                //Get the list of storage machines that we have not sent the request
                List<Guid> allStorageMachinesNotRequested = StorageMachineList.GetAllNotSentRSVRequestForRebuild().ToList();

                //Have to use this as sometimes the control server sends the faux machine back and we can't hear from it
                if (!allStorageMachinesNotRequested.Intersect(RSVStorageTargetManager.List).Any())
                {
                    if (IsCancellationPending) return;
                    LANVADEXLogger.Debug(LogKey.RSV, "Sent request to everyone online.  Checking interupted peers for timeouts.");
                    // Once every online machine has been asked, the loop falls back to machines
                    // still awaiting a response, so that timed-out peers can be asked again.
                    allStorageMachinesNotRequested = StorageMachineList.GetAllMachinesPendingRSVResponse(ThreadCanceller, true)
                                                                       .Select(rsv => rsv.StorageName)
                                                                       .ToList();
                }

                // Candidates are online, either unasked or awaiting a reply, and not tracked as
                // pending in memory.
                var notPendingNotSent =
                    PeerTracker.Except(allStorageMachinesNotRequested.Intersect(RSVStorageTargetManager.List)).ToList();



                //Wait a while on all peers to respond.
                if (!notPendingNotSent.Any() || PeerTracker.LastResponse + RebuildResponseTimeOut < DateTime.Now)
                {
                    //Nothing left to send or hit the max timeout, so check if we reached the target percent of storage peers have responded
                    int havePeersResponded = StorageMachineList.GetCountWhereHasRespondedForRebuild();

                    // The test is strictly greater than. With 100 targets, 85 responses (0.85) are
                    // not enough and 86 are.
                    if ((havePeersResponded / (double)allStorageTargets.Count) > PeersContactedCompleteRatio)
                    {
                        LANVADEXLogger.Warn(LogKey.Archive, "Have not received a response from a peer in a while and " +
                                                       "target percent of storage machines replied to rebuild frags database.");
                        break;
                    }
                }

                //Randomize the records
                notPendingNotSent.Randomize();

                // Sends at most the number of open slots per pass. The order is shuffled each
                // time.
                foreach (Guid peer in notPendingNotSent)
                {
                    if (IsCancellationPending) return;

                    // peer we are sending to is no longer online
                    // Need to test this because sometimes we check the control server which sends back the local machine
                    if (!RSVStorageTargetManager.List.Contains(peer))
                    {
                        LANVADEXLogger.Info(LogKey.RSV, "Peer no longer online.");
                        continue;
                    }

                    // Skips peers whose earlier request has not yet timed out.
                    if (PeerTracker.IsPeerPending(peer))
                    {
                        continue;
                    }

                    //Wait for a thread
                    threadaphore.WaitOne();

                    peerSlotsOpen--;
                    ThreadPool.QueueUserWorkItem(SendRequestAndUpdateDatbase, peer);

                    if (peerSlotsOpen <= 0) break;
                }

                // Stops as soon as every target has responded, whatever the timeout state.
                if (StorageMachineList.GetCountWhereHasRespondedForRebuild() == allStorageTargets.Count)
                {
                    LANVADEXLogger.Warn(LogKey.Frags, "Quitting sourced frags database rebuild after hearing from all storage peers.");
                    break;
                }

                //Don't run for more than 48 hours.  If this persists, it should be restarted.
                if (CurrentStore.Instance.FragDBRebuildRunTime > MaxTimeToRun)
                {
                    LANVADEXLogger.Warn(LogKey.Archive, "Reached maximum allowable time to rebuild frags database.");
                    break;
                }

                // Persists elapsed time on every pass so the 48-hour limit survives restarts.
                CurrentStore.Instance.FragDBRebuildRunTime += (DateTime.Now - runTime);
                runTime = DateTime.Now;
                EngineState.WorkWait(10000, ThreadCanceller);
            }

            // Reset only on a normal exit. A cancellation returns earlier and keeps the
            // accumulated time.
            CurrentStore.Instance.FragDBRebuildRunTime = TimeSpan.Zero;

            // Stops receiving responses before the rebuilt database is moved.
            Listener.Close();
            MoveDatabase();
        }

        /// <summary>
        /// Up to 20 attempts, one second apart. A rebuild file still on disk after the move is
        /// deleted, and a failed delete is retried along with the move.
        /// </summary>
        private void MoveDatabase()
        {
            GC.Collect();
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    FragsDatabase.MoveRebuiltToRegularLocation();
                    if (FragsDatabase.RebuildInProgress())
                    {
                        LANVADEXLogger.Warn(LogKey.Archive, "Frags rebuild database is still on disk after the move.  Deleting.");
                        IO.File.Delete(FragsDatabase.GetRebuiltFragsDBPath());
                    }
                }
                catch (Exception e)
                {
                    LANVADEXLogger.Error(LogKey.Archive, "error moving database after rebuild.  trying again.", e);
                    EngineState.WorkWait(1000, ThreadCanceller);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Registers the listener at startup so that responses are accepted before any request is
        /// sent.
        /// </summary>
        protected override void DoStartupWork()
        {
            Listener.Register();
        }

        private static IEnumerable<Guid> GetAllStorageTargets(Guid storageName)
        {
            using (
                RestoreProxyWrapper serverProxy = new RestoreProxyWrapper(new Credentials(
                                                                              CurrentConfig.Instance.MachineStorageName
                                                                                  .ToString(),
                                                                              CurrentConfig.Instance.MachinePassword)))
            {
                return serverProxy.GetAllStorageTargets2(storageName.ToString())
                                  .Select(st => new Guid(st.StorageName));
            }
        }

        /// <summary>
        /// Uses one of our available worker thread slots to contact a peer.  Do not call this from an existing worker thread.
        /// </summary>
        /// <param name="target"></param>
        private void SendRequestAndUpdateDatbase(object target)
        {
            // this frees up a slot in the thread pool
            try
            {
                // The finally block releases the semaphore even on cancellation or an exception.
                // Otherwise the main loop would eventually block on WaitOne.
                if (IsCancellationPending) return;

                // A peer is marked as sent only when the message actually went out. A failed send
                // leaves it unrequested so it is tried again on a later pass.
                if (SendRequest((Guid)target))
                    PeerTracker.UpdateRequestSent((Guid)target);
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.P2P, "Error in the delegate to send the restore request", e);
            }
            finally
            {
                threadaphore.Release();
            }
        }

        /// <summary>
        /// Send a restore message to the  target.
        /// </summary>
        private bool SendRequest(Guid target)
        {
            if (IsCancellationPending) return false;

            var contents = new RSVRequestContents(CurrentConfig.Instance.MachineStorageName,
                                                  CurrentConfig.Instance.MachineStorageName, "");

            using (
                var p2p = new P2PConnection(target, true, RelayMode.NoRelay, ThreadCanceller,
                                            new[] { P2PMessageType.RSVRequest }))
            {
                // A failed connection is logged and reported as false instead of throwing.
                if (p2p.IsConnected)
                {
                    return p2p.SendMessage(contents);
                }

                LANVADEXLogger.Warn(SOLROTIA.Logging.LogKey.P2P,
                               string.Format("Error opening a connection to {0}, Error: {1}", target,
                                             p2p.ConnectionResult));
            }
            return false;
        }
    }
}
