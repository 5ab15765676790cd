/*
 * Sends a periodic machine heartbeat to the profile service and keeps the P2P transport's
 * registration and accepted message types in step with whether this machine may offer storage.
 * Each Heartbeat call first queues a one-time background calculation of storage size on disk.
 * Storage counts as allowed only once that calculation has finished and the drive allows storage,
 * so early heartbeats report false. Outside rebuild-DB mode the call then registers with the
 * transport if needed and adds or removes SupernodeHeartbeat acceptance whenever the allowed state
 * changes. It always ends by sending the heartbeat, with credentials read from the current config.
 */
using System.Diagnostics;
using System.ServiceModel;

using SOLROTIA.Common;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.P2P;
using SOLROTIA.Storage;

namespace SOLROTIA.Engine
{
    /// <summary>
    /// Performs a machine heartbeat and related services.
    /// </summary>
    public class Heartbeater : CancellableObject
    {
        /// <summary>
        /// Set when the background size calculation ends, whether or not it threw, and never
        /// cleared afterwards, so the calculation is queued at most once per instance.
        /// </summary>
        private bool isStorageSizeCalculated;
        /// <summary>
        /// True from queuing until the calculation ends; stops a second heartbeat from queuing
        /// another run meanwhile.
        /// </summary>
        private bool isStorageCalcsRunning;
        /// <summary>
        /// Guards both flags above, which the heartbeat thread reads and a thread-pool thread
        /// writes.
        /// </summary>
        private object storageCalcSyncRoot = new object();

        /// <summary>
        /// Last allowStorage value applied to the accepted message types; null until the first
        /// heartbeat outside rebuild mode, which therefore always applies it.
        /// </summary>
        private bool? previousAllowStorage = null;

        /// <summary>
        /// The base canceller is also passed to the storage size calculation, so CancelAsync can
        /// stop that work as well.
        /// </summary>
        public Heartbeater()
            : base(new OperationCanceller())
        {
        }

        public void CancelAsync()
        {
            Canceller.CancelAsync();
        }

        public void Heartbeat(bool isPaused, bool isRebuildDBMode)
        {
            if (IsCancellationPending)
                return;

            // Only queues the work and does not wait for it, so GetAllowStorage below returns
            // false until the calculation has finished.
            DoStorageCalcsIfNeeded();
            bool allowStorage = GetAllowStorage();

            // Don't allow any other types of uploads while in rebuild DB mode.
            if (!isRebuildDBMode)
            {
                // register if necessary
                if (!isPaused && !P2PTransportProxy.Instance.IsRegistered)
                    Register(allowStorage);

                // Example: allowStorage false, false, true over three heartbeats removes
                // SupernodeHeartbeat on the first (null case), does nothing on the second and adds
                // it on the third.
                if (previousAllowStorage == null || allowStorage != previousAllowStorage.Value)
                {
                    previousAllowStorage = allowStorage;

                    if (allowStorage)
                    {
                        P2PTransportProxy.Instance.AddAcceptedMessageTypes(
                            P2PMessageType.SupernodeHeartbeat);
                    }
                    else
                    {
                        P2PTransportProxy.Instance.RemoveAcceptedMessageTypes(
                            P2PMessageType.SupernodeHeartbeat);
                    }
                }
            }

            // Also runs when paused or in rebuild-DB mode; the paused flag and current
            // registration state are reported to the server either way.
            DoTheHeartBeat(isPaused, allowStorage);
        }

        private void DoStorageCalcsIfNeeded()
        {
            // Check and set happen under one lock so two overlapping heartbeats cannot both queue
            // a calculation.
            lock (storageCalcSyncRoot)
            {
                if (isStorageSizeCalculated || isStorageCalcsRunning)
                    return;

                isStorageCalcsRunning = true;
            }

            ThreadPoolWrapper.QueueWithCatch(CalculateStorageSize);
        }

        private void CalculateStorageSize()
        {
            try
            {
                StorageSizeCalculator.SetStorageSizeOnDiskAllDrives(Config.CurrentConfig.Instance.MachineStorageName, Canceller);
            }
            finally
            {
                // In finally so the flags change even on an exception or cancellation; the
                // calculated flag becomes true in those cases too, so the calculation is not
                // queued again.
                lock (storageCalcSyncRoot)
                {
                    isStorageSizeCalculated = true;
                    isStorageCalcsRunning = false;
                }
            }
        }

        /// <summary>
        /// The two accepted-type lists differ only in SupernodeHeartbeat, which is included only
        /// when storage is allowed.
        /// </summary>
        private static void Register(bool allowStorage)
        {
            P2PTransportProxy.Instance.Register(false);
            
            if (allowStorage)
            {
                P2PTransportProxy.Instance.SetAcceptedMessageTypes(
                    P2PMessageType.SupernodeHeartbeat,
                    P2PMessageType.UDPTest,
                    P2PMessageType.Test,
                    P2PMessageType.UpdateNowRequest,
                    P2PMessageType.VersionCheckRequest,
                    P2PMessageType.InitVersionCatalogRequest,
                    P2PMessageType.InitVersionCatalogResultRequest,
                    P2PMessageType.StatusRequest);
            }
            else
            {
                P2PTransportProxy.Instance.SetAcceptedMessageTypes(
                    P2PMessageType.UDPTest,
                    P2PMessageType.Test,
                    P2PMessageType.UpdateNowRequest,
                    P2PMessageType.VersionCheckRequest,
                    P2PMessageType.InitVersionCatalogRequest,
                    P2PMessageType.InitVersionCatalogResultRequest,
                    P2PMessageType.StatusRequest);
            }

            // A failed registration is only logged; the next unpaused heartbeat outside rebuild
            // mode tries again because IsRegistered stays false.
            if (!P2PTransportProxy.Instance.IsRegistered)
                LANVADEXLogger.Debug(LogKey.Scheduling, "Unable to register on the SIP server.");
        }

        private bool GetAllowStorage()
        {
            return StorageDrive.AllowStorage() && isStorageSizeCalculated;
        }

        private static void DoTheHeartBeat(bool isPaused, bool allowStorage)
        {
            bool success = false;

            // A new proxy is built and disposed on every heartbeat, with the machine storage name
            // and password as credentials.
            using (var profileProxy = new ProfileProxyWrapper(new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(),
                                                                              Config.CurrentConfig.Instance.MachinePassword)))
            {
                profileProxy.MachineHeartbeat(allowStorage, P2PTransportProxy.Instance.IsRegistered, isPaused);

                success = profileProxy.Success;
            }

            // Only success is logged; a failed heartbeat leaves no trace here.
            if (success)
            {
                LANVADEXLogger.Debug(LogKey.Scheduling, string.Format("**********  Machine Hearbeat - SRS:{0}, Paused:{1}, AllowStorage:{2} FireWallType: {3}**********",
                                                                 P2PTransportProxy.Instance.IsRegistered, isPaused, allowStorage, P2PTransportProxy.Instance.UdpFirewallType));
            }
        }
    }
}
