using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Config;
using SOLROTIA.Logging;
using SOLROTIA.ControlServer.ProxyWrapper;

namespace SOLROTIA.ControlServer
{
    /// <summary>
    /// Handles storage target selection for backup
    /// </summary>
    public sealed class StorageTargetManager2
    {
        /// <summary>
        /// Minutes to wait after the last try before the <see cref="Targets"/> are updated again
        /// </summary>
        private const int TryThresholdMinutes = 10;

        /// <summary>
        /// Minutes after which the <see cref="Targets"/> have expired
        /// </summary>
        private const short ListExpiredMinutes = 30;

        private static readonly StorageTargetManager2 instance = new StorageTargetManager2();

        private static readonly object syncRoot = new object();

        private List<SOLROTIA.ControlServer.BackupService.StorageTarget2> propTargets;

        private int storagePeerIndex;

        private DateTime? lastUpdated = null;

        private DateTime? lastTry = null;

        /// <summary>
        /// Time of the last update of <see cref="Targets"/>
        /// </summary>
        private DateTime? LastUpdated
        {
            get { return lastUpdated; }
            set { lastUpdated = value; }
        }

        /// <summary>
        /// Time of the last try to update <see cref="Targets"/>
        /// </summary>
        private DateTime? LastTry
        {
            get { return lastTry; }
            set { lastTry = value; }
        }

        public List<SOLROTIA.ControlServer.BackupService.StorageTarget2> Targets
        {
            get
            {
                lock (syncRoot)
                {
                    // Refresh only when the list is stale or empty and no attempt was made in the
                    // last 10 minutes. For example, a fetch at 12:00 expires after 12:30, and a
                    // failed try at 12:31 blocks new tries until 12:41.
                    if ((LastUpdated == null || LastUpdated < DateTime.Now.AddMinutes(-ListExpiredMinutes)
                        || propTargets == null || propTargets.Count == 0) && (LastTry == null || LastTry < DateTime.Now.AddMinutes(-TryThresholdMinutes)))
                    {
                        UpdateStorageTargets();
                        // Both times are set even when the fetch failed and the old list was kept,
                        // so a failure also restarts the 30-minute expiry.
                        LastUpdated = LastTry = DateTime.Now;
                    }
                }
                // Returned outside the lock. A later refresh replaces this field, and callers keep
                // whichever list they read.
                return propTargets;
            }
            private set
            {
                propTargets = value;
            }
        }

        private StorageTargetManager2()
        {
            // Starts with an empty list, so Targets never returns null before the first refresh.
            Targets = new List<SOLROTIA.ControlServer.BackupService.StorageTarget2>();
        }

        public static StorageTargetManager2 Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Get next storage target in the list that is not in use
        /// </summary>
        /// <returns>Guid of storage target, or null if none is available</returns>
        public Guid? GetNextBestStorageTarget()
        {
            lock (syncRoot)
            {
                if (Targets.Count == 0)
                {
                    LANVADEXLogger.Warn(LogKey.NoStorageTargets, "No Storage Targets Available");
                    return null;
                }

                var attempt = 1;
                // A refresh can leave a shorter list, so the saved index may be past the end.
                if (storagePeerIndex >= Targets.Count) storagePeerIndex = 0; // Wrap around

                // Targets is read again inside this lock, which is safe because Monitor locks are
                // re-entrant. With N targets all in use, each is checked once and the starting one
                // twice before null is returned.
                while (StorageTargetSync.Instance.IsInUse(Targets[storagePeerIndex].MachineGuid))
                {
                    if (storagePeerIndex < Targets.Count - 1) storagePeerIndex++;
                    else storagePeerIndex = 0; // Wrap around
                    if (attempt++ > Targets.Count) return null;
                }

                Guid guid = Targets[storagePeerIndex].MachineGuid;

                // Make sure we start at a different one next time (otherwise you get GUID dups in the same request)
                if (storagePeerIndex < Targets.Count - 1) storagePeerIndex++;
                else storagePeerIndex = 0;

                return guid;
            }
        }

        /// <summary>
        /// Get online targets
        /// </summary>
        /// <returns>Guids of the online target</returns>
        public IEnumerable<Guid> GetMyOnlineStorageMachines()
        {
            using (var maintenance = new MaintenanceProxyWrapper(
                new Credentials(CurrentConfig.Instance.MachineStorageName.ToString() ,
                CurrentConfig.Instance.MachinePassword)))
            {
                return maintenance.GetAllCurrentStorageTargetsOnline();
            }
        }

        /// <summary>
        /// Update the targets
        /// </summary>
        private void UpdateStorageTargets()
        {
            lock (syncRoot)
            {
                List<SOLROTIA.ControlServer.BackupService.StorageTarget2> temp = null;
                using (var backupProxy = new BackupProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                {
                    temp = backupProxy.GetStorageTargets();
                    // On a failed call or a null result the previous list and index are left
                    // unchanged.
                    if (backupProxy.Success && temp != null)
                    {
                        // The old list is left as it is for anyone still holding it.
                        propTargets = temp;

                        // Start again at the beginning of the new list
                        storagePeerIndex = 0;
                    }
                }
            }
        }
    }
}
