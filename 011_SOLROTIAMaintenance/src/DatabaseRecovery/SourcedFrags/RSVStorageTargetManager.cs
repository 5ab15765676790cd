/*
 * Caches the control server's list of online storage targets for one minute. The List getter
 * refills the cache when it is empty or older than Expiration: it clears the list, adds the
 * targets returned by GetOnlineStorageTargets, and stamps LastUpdate. The state is static and
 * shared by all callers, and the getter hands out the same list instance that a later refresh
 * clears and refills in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Config;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.P2P;

namespace SOLROTIA.Maintenance.DatabaseRecovery.SourcedFrags
{
    class RSVStorageTargetManager
    {

        private static readonly TimeSpan Expiration = new TimeSpan(0, 1, 0);

        private static DateTime LastUpdate = DateTime.Now;

        private static List<Guid> cachedList = new List<Guid>();

        public static List<Guid> List
        {
            get
            {
                // An empty result never starts the one-minute window, so every access after it
                // queries the server again.
                if (cachedList.Count == 0 || LastUpdate < DateTime.Now.Subtract(Expiration))
                {
                    cachedList.Clear();
                    cachedList.AddRange(GetOnlineStorageTargets());
                    LastUpdate = DateTime.Now;
                    LANVADEXLogger.Debug(LogKey.P2P, "Downloaded " + cachedList.Count + " online peers.");
                }
                return cachedList;
            }
        }

        private static IEnumerable<Guid> GetOnlineStorageTargets()
        {
            var currentConfig = CurrentConfig.Instance.MachineStorageName;
            using (
                RestoreProxyWrapper serverProxy = new RestoreProxyWrapper(new Credentials(
                                                                              currentConfig.ToString(),
                                                                              CurrentConfig.Instance.MachinePassword)))
            {
                // Each returned StorageName string is parsed into a Guid.
                return serverProxy.GetOnlineStorageTargets2(CurrentConfig.Instance.MachineStorageName.ToString()).Select(s => new Guid(s.StorageName));
            }
        }


    }
}
