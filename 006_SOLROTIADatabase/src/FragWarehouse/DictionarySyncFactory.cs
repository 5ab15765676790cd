/*
 * Hands out one lock object per machine GUID. Each object is created on first request and kept in
 * a static map, so callers asking for the same GUID always lock the same object. mySyncRoot guards
 * the map itself.
 */
using System;
using System.Collections.Generic;

namespace SOLROTIA.Database.FragWarehouse
{
    internal static class DictionarySyncFactory
    {
        private static Dictionary<Guid, Object> syncRoots = new Dictionary<Guid, Object>();
        private static Object mySyncRoot = new Object();

        public static Object GetSyncRoot(Guid machine)
        {
            lock (mySyncRoot)
            {
                if (!syncRoots.ContainsKey(machine))
                    syncRoots.Add(machine, new Object());
                return syncRoots[machine];
            }
        }
    }
}
