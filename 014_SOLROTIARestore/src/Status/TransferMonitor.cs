/*
 * Starts P2P restore requests to storage peers and records each peer's progress in the peer
 * database. StartNewPeers is reached through InitializeTransfer or CheckTransferHealth. It works
 * out how many more peers may run beside those active recently, then queues requests to online
 * peers in three tiers: not started, interrupted, then relay only. A static flag guarded by
 * StartSync lets one caller run it at a time, across instances, while other callers return at
 * once. An instance semaphore caps requests in flight, and peer callbacks update StoragePeers
 * records and raise SuccessfulCommunication.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SOLROTIA.Common;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Logging;
using SOLROTIA.P2P;
using SOLROTIA.Restore.Notes;

namespace SOLROTIA.Restore.Status
{
    internal class TransferMonitor
    {
        /// <summary>
        /// Static, so it is shared by every TransferMonitor; true while StartNewPeers is past its
        /// guard.
        /// </summary>
        private static bool IsStartingNewPeers = false;
        private static object StartSync = new object();

        /// <summary>
        /// Set by LogSucessfulCommunication, both after a request succeeds and when a peer message
        /// is logged.
        /// </summary>
        public DateTime LastSuccessfulCommunication { get; private set; }

        /// <summary>
        /// Initial and maximum counts are both 10 times the hardware rating, truncated; a rating of
        /// 1.5 gives 15 slots. A slot is taken before each request is queued and released by the
        /// object overload of SendRequestAndUpdateDatbase.
        /// </summary>
        private Semaphore threadaphore = new Semaphore((int)(10 * Common.Computer.LocalMachine.HardwareRating),
                                                       (int)(10 * Common.Computer.LocalMachine.HardwareRating));

        /// <summary>
        /// Ten minutes; the cutoff StaleTime passes to the peer selection queries.
        /// </summary>
        private const int StaleSeconds = 10*60;
        /// <summary>
        /// Two minutes; the cutoff GetCurrentPeers uses to find peers counted as currently
        /// transferring.
        /// </summary>
        private const int CurrentPeersSeconds = 120;

        /// <summary>
        /// A partial restore needing under 512 MiB gets a fixed 85; otherwise the limit comes from
        /// the hardware rating, clamped to the range 10 to 50.
        /// </summary>
        private static int MaxConcurrentPeers
        {
            get
            {
                if (RestoreNotes.Instance.RestoreType == RestoreTypes.Partial &&
                    RestoreFilesList.GetBytesNeededToCompleteRestore() < 512*1024*1024)
                {
                    //filesystem reads are faster than network reads,
                    //so for a relative small restore, get the to/from peers done as fast as possible
                    return 85; //85 comes from 80 filesystem reads and 5 rebuilds of files from downloaded chunks
                }

                // Rating times 17, truncated: rating 2.0 gives 34 and is kept; 0.5 gives 8 and
                // becomes 10; 4.0 gives 68 and becomes 50.
                int maxConcurrent = ((int) (Common.Computer.LocalMachine.GetHardwareRating()*10*1.7));
                if (maxConcurrent > 10 && maxConcurrent < 50)
                    return maxConcurrent;

                return maxConcurrent >= 50 ? 50 : 10;
            }
        }

        private DateTime StaleTime
        {
            // Recomputed on each read, so the cutoff moves with the clock.
            get { return DateTime.Now.AddSeconds(-StaleSeconds); }
        }

        private DateTime CurrentPeersTime
        {
            get { return DateTime.Now.AddSeconds(-CurrentPeersSeconds); }
        }

        private List<StoragePeers> GetCurrentPeers()
        {
            // The count of peers returned here is what StartNewPeers subtracts from the
            // concurrency limit.
            return StoragePeersList.GetCurrentPeers(CurrentPeersTime);
        }

        public void InitializeTransfer()
        {
            LANVADEXLogger.Debug(LogKey.P2PRestore, "Initializing Peer Transfer.  Resetinng last contact and last received dates.");
            // Clears stored contact and receive dates so the peer queries in StartNewPeers do not
            // see times from before this start.
            StoragePeersList.ResetLastContactAndReceive();
            StartNewPeers();
        }

        private void StartNewPeers()
        {
            // Nothing can be sent until the transport is registered; this returns before the guard
            // flag is touched.
            if (!P2PTransportProxy.Instance.IsRegistered)
                return;

            // Test-and-set under the lock, held only for the flag, so a second caller returns
            // instead of waiting for the whole start to finish.
            lock (StartSync)
            {
                if (IsStartingNewPeers)
                {
                    return; //Never wait when trying to access!
                }
                
                IsStartingNewPeers = true;   
            }

            // The finally clears the flag on every exit, including early returns and exceptions,
            // so later calls can start peers again.
            try
            {
                if (RestoreNotes.Instance.IsTransferComplete)
                    return;

                ReceivedPackageCache.FlushPackageReceivedCacheAsync();

                List<StoragePeers> currentPeers = GetCurrentPeers();

                // For example, a limit of 34 with 30 current peers allows 4 new ones; zero or less
                // stops here.
                int maxNewPeers = MaxConcurrentPeers - currentPeers.Count;
                LANVADEXLogger.Debug(LogKey.P2PRestore, currentPeers.Count + " peers currently transferring.");
                if (maxNewPeers <= 0)
                {
                    LANVADEXLogger.Debug(LogKey.P2PRestore, "Max concurrent peer limit reached.");
                    return;
                }

                List<StorageTarget2> onlineTargets = new OnlineTargetManager2().GetList();
                if (onlineTargets.Count == 0)
                {
                    LANVADEXLogger.Warn(LogKey.P2PRestore, "No storage peers online.");
                    return;
                }

                LANVADEXLogger.Info(LogKey.P2PRestore, String.Format("MaxConcurrent Peers: {0} Current Peers: {1} Online Peers: {2}", MaxConcurrentPeers, currentPeers.Count, onlineTargets.Count));

                // First tier: peers not yet started, matched against online targets by storage
                // name string.
                List<StoragePeers> bestPeers = StoragePeersList.GetBestNotStarted(onlineTargets.Select(m => m.StorageName), StaleTime);

                LANVADEXLogger.Debug(LogKey.P2PRestore, "Found " + bestPeers.Count + " new peers we haven't started yet.");

                // Each WaitOne blocks until a semaphore slot is free, so this loop can wait on
                // earlier requests; cancellation is checked before each peer.
                foreach (StoragePeers peer in bestPeers)
                {
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                        return;
                    threadaphore.WaitOne();

                    maxNewPeers--;
                    ThreadPoolWrapper.QueueWithCatch(SendRequestAndUpdateDatbase, peer);
                    if (maxNewPeers <= 0)
                        break;
                }

                // Reached when the quota is used up or the unstarted peers run out; any quota left
                // goes to interrupted peers.
                if (maxNewPeers <= 0)
                {
                    LANVADEXLogger.Debug(LogKey.P2PRestore, "Max concurrent peer limit reached.");
                    return;
                }

                LANVADEXLogger.Debug(LogKey.P2PRestore, "Getting " + maxNewPeers + " interrupted peers.");
                // Second tier; storage names are parsed as Guids here, and a name that is not a
                // Guid throws before any request is queued.
                foreach (StoragePeers peer in StoragePeersList.GetBestInterruptedPeers(onlineTargets.Select(m => new Guid(m.StorageName)), StaleTime))
                {
                    threadaphore.WaitOne();

                    maxNewPeers--;
                    // Queued on the plain thread pool; the object overload still logs exceptions
                    // and releases the slot.
                    ThreadPool.QueueUserWorkItem(SendRequestAndUpdateDatbase, peer);
                    if (maxNewPeers <= 0)
                        break;
                }

                if (maxNewPeers <= 0)
                {
                    LANVADEXLogger.Debug(LogKey.P2PRestore, "Max concurrent peer limit reached.");
                    return;
                }

                LANVADEXLogger.Debug(LogKey.P2PRestore, "Getting " + maxNewPeers + " relay only peers.");
                // Third tier: relay-only peers receive whatever quota remains.
                foreach (StoragePeers peer in StoragePeersList.GetBestRelayOnlyPeers(onlineTargets.Select(m => new Guid(m.StorageName)), StaleTime))
                {
                    threadaphore.WaitOne();

                    maxNewPeers--;
                    ThreadPoolWrapper.QueueWithCatch(SendRequestAndUpdateDatbase, peer);
                    if (maxNewPeers <= 0)
                        break;
                }
            }
            finally
            {
                lock(StartSync)
                    IsStartingNewPeers = false;
            }
        }

        /// <summary>
        /// Thread-pool entry point. It logs any exception so none escapes the pool thread, and
        /// always releases the semaphore slot taken before queuing.
        /// </summary>
        private void SendRequestAndUpdateDatbase(Object target)
        {
            try
            {
                SendRequestAndUpdateDatbase((StoragePeers)target);
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.P2PRestore, "Error in the delegate to send the restore request", e);
            }
            finally
            {
                threadaphore.Release();
            }
        }

        /// <summary>
        /// Returns true when the request is sent, marking the peer InProgress with fresh counters.
        /// On failure it records the attempt, sets Error and may switch the peer to relay-only.
        /// </summary>
        private bool SendRequestAndUpdateDatbase(StoragePeers target)
        {
            if (RestoreEngine.EngineCanceller.IsCancellationPending)
                return false;

                TransferModeAndList modeAndList = TransferModeTracker.TransferMode;

                P2PConnectionResult testResult;
                if (RestoreRequestHelper.SendRequest(new Guid(target.StorageName), target.RelayOnly, out testResult))
                {
                    // Only the first successful request sets this time.
                    if (!RestoreNotes.Instance.HasOneRequestBeenSent)
                        RestoreNotes.Instance.FirstRequestSent = DateTime.Now;

                    LogSucessfulCommunication();

                    target.TransferMode = StoragePeers.TransferModes.JustThese;
                    target.TransferState = StoragePeers.TransferStates.InProgress;
                    target.RequestComplete = DateTime.Now;
                    target.LastContactAttempt = DateTime.Now;
                    // Progress counters restart at zero for the new request.
                    target.JunkPackagesReceived = 0;
                    target.FragsReceived = 0;
                    target.ConsecutiveFails = 0;
                    target.Update();

                    return true;
                }
                
                target.LastContactAttempt = DateTime.Now;

                // These two results leave the failure count unchanged, so on their own they never
                // push a peer to relay-only.
                if (testResult != P2PConnectionResult.NotRegisteredYet &&
                    testResult != P2PConnectionResult.RemotePeerInTheWrongState) //means the peer is restarting
                    target.ConsecutiveFails++;

                target.TransferState = StoragePeers.TransferStates.Error;

                // Relay-only once failures reach the global threshold, or at once on
                // FailNoContactWithRelay; the flag is passed to SendRequest on this peer's next
                // request.
                if (target.ConsecutiveFails >= Globals.ConsecutiveFailsBeforeRelay || testResult == P2PConnectionResult.FailNoContactWithRelay)
                    target.RelayOnly = true;
                target.Update();

                LogFailedCommunication(string.Format("Request failed for {0}", target.StorageName));

                return false;
        }

        /// <summary>
        /// Records the finish time and marks the peer Complete.
        /// </summary>
        public void PeerTransferComplete(Guid storageName)
        {
            StoragePeers peer = StoragePeers.SelectByStorageName(storageName);
            peer.DownloadComplete = DateTime.Now;
            peer.TransferState = StoragePeers.TransferStates.Complete;
            peer.Update();
        }

        /// <summary>
        /// A peer that is not Complete goes back to NotStarted with cleared request and download
        /// dates, so it is treated as never started.
        /// </summary>
        public void PeerNoRestoreRequestRecord(Guid storageName)
        {
            LANVADEXLogger.Debug(LogKey.P2PRestore, String.Format("We sent {0} a resume request and received a 'No Original Restore Request' message in return", storageName));

            StoragePeers peer = StoragePeers.SelectByStorageName(storageName);

            if (peer.TransferState != StoragePeers.TransferStates.Complete)
            {
                StorageTarget2 target = new StorageTarget2();
                target.StorageName = storageName.ToString();
                peer.TransferState = StoragePeers.TransferStates.NotStarted;
                // The current culture calendar's earliest supported date serves as the unset
                // value.
                peer.RequestComplete = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
                peer.DownloadComplete = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
                peer.Update();
            }
        }

        /// <summary>
        /// Stores the frag count the peer reports holding for this restore.
        /// </summary>
        public void SetPeerStoredFrags(Guid storageName, Int32 count)
        {
            LANVADEXLogger.Debug(LogKey.P2PRestore, String.Format("{0} has {1} frags for us", storageName, count));

            StoragePeers peer = StoragePeers.SelectByStorageName(storageName);
            peer.TotalFrags = count;

            peer.Update();
        }

        /// <summary>
        /// Exceptions are logged and swallowed so the caller's message handling continues;
        /// FirstPackageReceived is set only on the first call.
        /// </summary>
        public void LogSucessfulMessageFromPeer()
        {
            try
            {
                LogSucessfulCommunication();

                if (!RestoreNotes.Instance.IsFirstPackageReceived)
                    RestoreNotes.Instance.FirstPackageReceived = DateTime.Now;
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.P2PRestore, "Thrown error setting package received", e);
            }
        }
        
        /// <summary>
        /// The health check tops up peers by rerunning StartNewPeers, under the same guard and
        /// limits.
        /// </summary>
        public void CheckTransferHealth()
        {
            StartNewPeers();
        }

        /// <summary>
        /// Joins names with ", ", leaving a trailing separator.
        /// </summary>
        private static void LogStalePeers(List<string> stalePeers)
        {
            string stale = "";
            foreach (string peer in stalePeers)
            {
                stale += peer + ", ";
            }

            LANVADEXLogger.Debug(LogKey.P2PRestore, "Stale Peers: " + stale);
        }

        private void LogCurrentPeers(List<StoragePeers> currentPeers)
        {
            string peers = "";
            foreach (StoragePeers peer in currentPeers)
            {
                peers += peer.StorageName + ", ";
            }

            LANVADEXLogger.Debug(LogKey.P2PRestore, string.Format("\nCurrent Peers: {0}", peers));           
        }

        /// <summary>
        /// Returns storage names in the same order as the targets.
        /// </summary>
        private List<string> GetMachineStorageNamesFromTargets(List<StorageTarget2> targets)
        {
            List<string> machines = new List<string>();
            foreach (StorageTarget2 target in targets)
            {
                machines.Add(target.StorageName);
            }

            return machines;
        }

        /// <summary>
        /// Raised on whichever thread logs the success, which may be a thread-pool thread running a
        /// request.
        /// </summary>
        public event EventHandler<EventArgs> SuccessfulCommunication;

        private void LogSucessfulCommunication()
        {
            LastSuccessfulCommunication = DateTime.Now;
            if (SuccessfulCommunication != null)
                SuccessfulCommunication(this, EventArgs.Empty);
        }

        /// <summary>
        /// Failures are only logged as warnings; LastSuccessfulCommunication is left unchanged.
        /// </summary>
        private void LogFailedCommunication(string message)
        {
            LANVADEXLogger.Warn(LogKey.P2PRestore, message);
        }
    }
}
