/*
 * Exposes storage lists as enumerations that are rebuilt on every pass. The base class keeps the
 * source and working machine GUIDs and sends both enumerator methods to the subclass's GetList.
 * The dictionary-ID list yields one DictionaryID per local lifeboat drive.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using SOLROTIA.Config;
using SOLROTIA.Common.Threading;
using SOLROTIA.Common.Computer;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.IO;

namespace SOLROTIA.Storage.List
{
    public abstract class BaseStorageList<T> : CancellableObject, IEnumerable<T>
    {
        protected readonly Guid SourceMachineName;
        protected readonly Guid WorkingMachineName;
        
        public BaseStorageList(Guid sourceMachineName, Guid workingMachineName, OperationCanceller oc)
            : base (oc)
        {
            SourceMachineName = sourceMachineName;
            WorkingMachineName = workingMachineName;
        }

        protected abstract IEnumerable<T> GetList();

        public IEnumerator<T> GetEnumerator()
        {
            // GetList is called again for each enumeration, so each foreach repeats the drive scan
            // and the file checks.
            return GetList().GetEnumerator();

        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return GetList().GetEnumerator();
        }
    }

    class DictionaryIDList : BaseStorageList<DictionaryID>
    {
        public DictionaryIDList(Guid sourceMachineName, Guid workingMachineName, OperationCanceller oc) : base(sourceMachineName, workingMachineName, oc) { }
        
        protected override IEnumerable<DictionaryID> GetList()
        {
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                DictionaryID id = new DictionaryID(drive, SourceMachineName, WorkingMachineName);

                // Drives whose dictionary database file is missing are skipped, so the list can be
                // empty.
                if (!File.Exists(DictionaryDatabase.GetDBFilePath(id))) continue;

                yield return id;
            }
        }
    }
}
