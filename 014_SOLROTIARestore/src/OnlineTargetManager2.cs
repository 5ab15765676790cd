/*
 * Keeps the list of online storage targets for this machine's restore in a named cache that
 * expires after ten minutes. The list is fetched from the restore control service whenever the
 * cached value is missing or empty. RemoveFromCache drops a target from the cached list, so later
 * GetList calls skip it until a fresh fetch replaces the list.
 */
using SOLROTIA.Common.Caching;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.Logging;
using SOLROTIA.Restore.Notes;
using System;
using System.Collections.Generic;
using SOLROTIA.Config;

namespace SOLROTIA.Restore
{
    class OnlineTargetManager2
    {
        const int ExpirationSeconds = 600; // 10 minutes

        CachedItem<List<StorageTarget2>> cachedList = new CachedItem<List<StorageTarget2>>("RestoreStorageTargets");

        public List<StorageTarget2> GetList()
        {
            var list = cachedList.GetValue();

            // An empty list counts as a miss, so while no targets are online every call asks the
            // service again.
            if (list == null || list.Count == 0)
            {
                // The storage name comes from RestoreNotes, while the credentials in
                // GetOnlineStorageTargets come from CurrentConfig.
                list = GetOnlineStorageTargets(RestoreNotes.Instance.MachineStorageName.ToString());
                cachedList.SetValue(list, DateTime.Now.AddSeconds(ExpirationSeconds));
            }

            LANVADEXLogger.Debug(LogKey.LogInfo, "Downloaded " + list.Count + " online peers.");

            return list;
        }

        public void RemoveFromCache(StorageTarget2 target)
        {
            var list = cachedList.GetValue();
            if (list != null)
            {
                list.Remove(target);
            }

            // Restarts the ten-minute expiry. If the removal empties the list, the next GetList
            // fetches a new one.
            cachedList.SetValue(list, DateTime.Now.AddSeconds(ExpirationSeconds));
        }

        private static List<StorageTarget2> GetOnlineStorageTargets(string storageName)
        {
            List<StorageTarget2> list = new List<StorageTarget2>();

            // The proxy is disposed when the using block ends, even if the call throws.
            using (var proxy = new RestoreProxyWrapper(new SOLROTIA.Common.Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                list = proxy.GetOnlineStorageTargets2(storageName);
            }
            return list;
        }
    }
}
