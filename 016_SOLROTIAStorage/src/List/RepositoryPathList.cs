/*
 * Enumerates full file paths in the backup remote storage directory for a working and source
 * machine pair. Built from machine ids, it scans that directory on every lifeboat drive of the
 * local machine. Built from a DictionaryID, it scans only the drive that id refers to.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common.Computer;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;

namespace SOLROTIA.Storage.List
{
    public class RepositoryPathList : BaseStorageList<string>
    {
        /// <summary>
        /// Null selects the all-drives scan in GetList.
        /// </summary>
        private readonly DictionaryID StoreIndexID = null;

        public RepositoryPathList(Guid sourceMachineName, Guid workingMachineName, OperationCanceller oc)
            : base(sourceMachineName, workingMachineName, oc)
        {

        }

        public RepositoryPathList(DictionaryID dictionaryID, OperationCanceller oc)
            : base(dictionaryID.SourceMachine, dictionaryID.WorkingMachine, oc)
        {
            StoreIndexID = dictionaryID;
        }

        protected override IEnumerable<string> GetList()
        {
            if (StoreIndexID == null)
            {
                foreach (LifeboatDrive ld in LocalMachine.LifeboatDrives)
                {
                    // Working machine is passed before source machine, the same order the
                    // single-drive branch uses.
                    foreach (String fullFileName in Directory.GetFiles(ld.BackupRemoteStorageDir(WorkingMachineName, SourceMachineName), "*"))
                    {
                        yield return fullFileName;
                    }
                }
            }
            else
            {
                // Uses the machine ids held in the DictionaryID, the same ones the constructor
                // passed to the base.
                foreach (String fullFileName in Directory.GetFiles(StoreIndexID.Drive.BackupRemoteStorageDir(StoreIndexID.WorkingMachine, StoreIndexID.SourceMachine), "*"))
                {
                    yield return fullFileName;
                }
            }
        }
    }
}
