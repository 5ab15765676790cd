using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.IO;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.Storage.List;
using SOLROTIA.Storage.Repository;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Storage.Writers
{
    public class StorageCleaner : CancellableObject
    {
        public StorageCleaner(OperationCanceller oc) : base(oc) { }

        /// <summary>
        /// Deletes each dictionary's repository folder and then its database. The folder is found
        /// from the path of repository 0.
        /// </summary>
        public void RemoveAll(Guid sourceMachine, Guid localMachine)
        {
            LANVADEXLogger.Debug((LogKey)300, "Removing ALL storage for " + sourceMachine);

            var storesToRemove = new DictionaryIDList(sourceMachine, localMachine, Canceller);

            foreach (DictionaryID id in storesToRemove)
            {
                string truePath = Path.GetDirectoryName(FragRepository.GetRepositoryPath(new FragRepositoryID(id, 0)));
                if (Directory.Exists(truePath))
                {
                    Directory.Delete(truePath, true);
                }

                DictionaryDatabase.DeleteDatabase(id);
            }
        }

        public void Remove(Guid sourceMachine, Guid localMachine, List<FragDescription> fragsToRemove)
        {
            /**
             * The order of Removal is important, because there would be indeterminate states 
             * where the database is empty but frags actually exist, or vice versa.
             * 
             * First, the Frag must be removed from the Repository, then the Dictionary
             * 
             *  Bad system state 1: Frag was in Dictionary, but not Store
             *      result: 
             *          Writter where this happens is cleaned up by deleting it. (no operation needed)
             *          StorageRescuer keeps track of the dictionary removals it performs. 
             *              This removal would lead to discovery of the bad dictionary KVP, 
             *              then a read on the store in question which would fail, and be deleted. 
             *                  (no operation needed)
             *       
             *  
             *  Bad system state 2: Frag was in Store, but not Dictionary
             *      result: 
             *          Writter where this happens is immediately cleaned up
             *          StorageRescuer keeps track of the dictionary removals it performs. 
             *              This would lead to discovery of fragment in the store not in the dictionary. The 
             *               store cleans up by testing frags for dictionary association.
             * 
             */


            LANVADEXLogger.Debug((LogKey)300, "Removing SOME storage for " + sourceMachine);
            List<DictionaryDTO> dtosToRemove = new List<DictionaryDTO>();

            dtosToRemove.AddRange(new DictionaryDTOList(sourceMachine, localMachine, fragsToRemove, Canceller));

            if (!dtosToRemove.Any())
            {
                return;
            }

            // The sort is by repository name and then drive, so equal name-and-drive pairs end up
            // next to each other for batching.
            dtosToRemove.Sort(CompareStores);
            List<FragDescription> tempFragDescs = new List<FragDescription>();

            int lastStoreName = -1;
            LifeboatDrive lastDrive = null;

            foreach (DictionaryDTO dto in dtosToRemove)
            {
                if (lastStoreName == -1)
                {
                    lastStoreName = dto.RepositoryName;
                    lastDrive = new LifeboatDrive(dto.DriveCaption);
                }

                // A batch breaks when either the repository name or the drive changes, because the
                // same name can exist on different drives.
                if (lastStoreName == dto.RepositoryName && lastDrive.Caption == dto.DriveCaption)
                {
                    tempFragDescs.Add(dto.Description);
                }
                else
                {
                    // Each batch removes the fragments from the repository first and then from the
                    // dictionary, in the order the comment above requires.
                    DeleteSet(sourceMachine, localMachine, tempFragDescs, lastStoreName, lastDrive);

                    tempFragDescs.Clear();
                    tempFragDescs.Add(dto.Description);

                    lastStoreName = dto.RepositoryName;
                    lastDrive = new LifeboatDrive(dto.DriveCaption);
                }
            }

            if (tempFragDescs.Any())
            {
                DeleteSet(sourceMachine, localMachine, tempFragDescs, lastStoreName, lastDrive);
            }
        }

        private void DeleteSet(Guid sourceMachine, Guid localMachine, 
            List<FragDescription> tempFragDescs, int lastStoreName, LifeboatDrive lastDrive)
        {
            var dID = new DictionaryID(lastDrive, sourceMachine, localMachine);

            FragRepository lastStore = new FragRepository(new FragRepositoryID(
                dID, lastStoreName));

            // A count mismatch is only logged. The dictionary removal still goes ahead.
            if (lastStore.Delete(tempFragDescs) != tempFragDescs.Count)
            {
                LANVADEXLogger.Debug((LogKey)300, "Frag was not in store but we tried todelete it.");
            }

            bool databaseEmpty = false;
            using (DictionaryWriter writer = new DictionaryWriter(dID, Canceller))
            {
                if (writer.IsDBCorrupt) //if the database is corrupt, this is methodology for dealing with that is to rescue.
                {
                    // After the rescue the method calls itself again, so a dictionary that is
                    // still corrupt makes this repeat without bound.
                    StorageRescuer.Rescue(lastDrive, sourceMachine, localMachine, Canceller);

                    //when the recursion is complete, the process for deleting is different.
                    //which is why we return here.
                    DeleteSet(sourceMachine, localMachine, tempFragDescs, lastStoreName, lastDrive);
                    return;
                }

                // The return value says whether the dictionary is now empty. In that case its
                // database file is removed after the writer is disposed.
                databaseEmpty = writer.Delete(tempFragDescs, FragRepository.FragRepositoryHeaderLength);
            }

            if (databaseEmpty)
            {
                DictionaryDatabase.DeleteDatabase(dID);
            }
        }

        /// <summary>
        /// Orders by repository name, and by drive caption when the names are equal.
        /// </summary>
        private static int CompareStores(DictionaryDTO a, DictionaryDTO b)
        {
            if (a.RepositoryName == b.RepositoryName)
            {
                return a.DriveCaption.CompareTo(b.DriveCaption);
            }
            else
            {
                return a.RepositoryName.CompareTo(b.RepositoryName);
            }
        }
    }
}
