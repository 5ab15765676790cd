/*
 * Loads dictionary entries for a source and working machine pair, either all of them or only those
 * for given chunks, sorts them by repository name and then drive caption, and streams back the
 * stored frags whose data hashes to the entry's recorded FragHash. Entries are read one repository
 * and drive group at a time. A repository that throws InvalidFragRepositoryException is rescued
 * and then read in full. Frags that fail the check and entries with no returned frag go into two
 * lists, and FixBadFrags acts on them. It only sees results from frags that have already been
 * enumerated.
 */
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.Storage.Repository;
using SOLROTIA.Storage.Writers;
using System.Collections.Generic;
using System;
using System.Linq;
using SOLROTIA.Common.Threading;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Logging;
using SOLROTIA.Common.Computer;

namespace SOLROTIA.Storage.List
{
    public class StoredFragRetriever: CancellableObject
    {
        protected readonly Guid SourceMachineName;
        protected readonly Guid WorkingMachineName;
        
        /// <summary>
        /// Entries left unmatched after a normal repository read; FixBadFrags rescues each one's
        /// repository. The list only grows and is never cleared here.
        /// </summary>
        private List<DictionaryDTO> MissingFrags = new List<DictionaryDTO>();
        /// <summary>
        /// Descriptions of returned frags whose hash did not match, or that matched no entry;
        /// FixBadFrags passes them to StorageCleaner.Remove.
        /// </summary>
        private List<FragDescription> BadFrags = new List<FragDescription>();

        public StoredFragRetriever(Guid sourceMachineName, Guid workingMachineName, OperationCanceller oc)
            :base(oc)
        {
            SourceMachineName = sourceMachineName;
            WorkingMachineName = workingMachineName;
        }

        /// <summary>
        /// GetDTOs runs at once, so the entries are loaded and sorted when this is called, but no
        /// repository is read until the result is enumerated.
        /// </summary>
        public IEnumerable<Frag> GetValidatedFrags(HashSet<ChunkDescription> chunks)
        {
            return GetValidatedFrags(GetDTOs(chunks));
        }

        public IEnumerable<Frag> GetValidatedFrags()
        {
            return GetValidatedFrags(GetDTOs(null));
        }

        /// <summary>
        /// Relies on the input being grouped by store name then drive caption; each change of
        /// either flushes the collected group as one store read. An empty input reads no store.
        /// </summary>
        private IEnumerable<Frag> GetValidatedFrags(List<DictionaryDTO> fragsToRetrieve)
        {
            // Keyed by offset so each group reaches repo.Get in ascending offset order; Add throws
            // if two entries in one group share an offset.
            SortedDictionary<int, FragDescription> offsetsAndDescriptions = new SortedDictionary<int, FragDescription>();
            List<DictionaryDTO> associatedDTOs = new List<DictionaryDTO>();
            // -1 is the sentinel for no group started yet.
            int storeName = -1;
            LifeboatDrive lastDrive = null;
            foreach (DictionaryDTO dto in fragsToRetrieve)
            {
                // Stopping here drops the group collected so far without reading it.
                if (IsCancellationPending)
                {
                    yield break;
                }
                
                if (storeName == -1)
                {                    
                    storeName = dto.RepositoryName;
                    lastDrive = new LifeboatDrive(dto.DriveCaption);                    
                }

                if (storeName == dto.RepositoryName && lastDrive.Caption == dto.DriveCaption)
                {
                    // Same Drive Sets
                    associatedDTOs.Add(dto);
                    offsetsAndDescriptions.Add(dto.RepositoryOffset, dto.Description);
                }
                else
                {
                    // Get from the stores we have before
                    foreach(Frag validFrag in GetValidFragsFromStore(lastDrive, storeName, offsetsAndDescriptions, associatedDTOs))
                    {
                        yield return validFrag;
                    }

                    // The collections are reused for the next group; the previous group has
                    // already been fully read, and MissingFrags took copies of its leftover
                    // entries.
                    offsetsAndDescriptions.Clear();
                    associatedDTOs.Clear();
                    associatedDTOs.Add(dto);
                    offsetsAndDescriptions.Add(dto.RepositoryOffset, dto.Description);
                    storeName = dto.RepositoryName;
                    lastDrive = new LifeboatDrive(dto.DriveCaption);
                }
            }
            //Get from the stores we have just now
            if (storeName != -1)
            foreach (Frag validFrag in GetValidFragsFromStore(lastDrive, storeName, offsetsAndDescriptions, associatedDTOs))
            {
                yield return validFrag;
            }            
        }

        // The offsetdescription should be sorted based on the location.
        // This is used so that we don't seek backwards because that is bad.
        private IEnumerable<Frag> GetValidFragsFromStore(LifeboatDrive lastDrive, int storeName, SortedDictionary<int, FragDescription> offsetsAndDescriptions, List<DictionaryDTO> associatedDTOs)
        {
            // The repository is identified by drive, both machine IDs and the store name of this
            // group.
            DictionaryID did = new DictionaryID(lastDrive, SourceMachineName, WorkingMachineName);
            FragRepository repo = new FragRepository(new FragRepositoryID(did, storeName));
            List<Frag> fragsRetrieved = null;
            try
            {
                // ToList forces the whole read inside the try, so a read failure is caught here
                // rather than escaping later during enumeration.
                fragsRetrieved = repo.Get(offsetsAndDescriptions).ToList();
            }
            catch (InvalidFragRepositoryException ife)
            {
                LANVADEXLogger.Error(LogKey.StorageIndex, "Invalid frag store. Attempting to recover it." + repo.ID.ToString(), ife);
                fragsRetrieved = null;
            }

            if (fragsRetrieved == null)
            {
                // After a rescue every frag in the repository is scanned and those whose
                // description belongs to this group are returned without a hash check; nothing on
                // this path goes to BadFrags or MissingFrags.
                StorageRescuer.RescueSingleRepository(repo, Canceller);
                foreach(Frag everyStoredFrag in repo.GetAll())
                {
                    if (offsetsAndDescriptions.ContainsValue(everyStoredFrag.Description))
                    {
                        yield return everyStoredFrag;
                    }
                }
                yield break;
            }

            foreach (Frag storedFrag in fragsRetrieved)
            {
                // Matches on description and takes the first entry that matches.
                DictionaryDTO d = associatedDTOs.Find(d1 => d1.Description == storedFrag.Description);
                // The hash covers the frag's full data and must equal the FragHash recorded for
                // the entry.
                if (d != null && d.FragHash == FragHasher.MD5ToGuid(storedFrag.Data,storedFrag.Data.Length))
                {
                    // Removing matched entries leaves only those that had no returned frag.
                    associatedDTOs.Remove(d);
                    yield return storedFrag;
                }
                else
                {
                    BadFrags.Add(storedFrag.Description);
                    // Removing the entry on a mismatch keeps it from also being counted as
                    // missing; when d is null the Remove finds nothing.
                    associatedDTOs.Remove(d);
                }      
            }
            
            if (associatedDTOs.Any())
            {
                MissingFrags.AddRange(associatedDTOs);
            }
        }

        /// <summary>
        /// Call this after enumerating GetValidatedFrags, because both lists are only filled while
        /// frags are read. It rescues the repository of each missing entry first, then deletes bad
        /// frags through StorageCleaner.
        /// </summary>
        public void FixBadFrags()
        {
            if (MissingFrags.Any())
            {
                LANVADEXLogger.Warn(LogKey.StorageIndex, "Found bad frags in the validated stored frag list.");
                foreach (DictionaryDTO itemToRescue in MissingFrags)
                {
                    StorageRescuer.RescueSingleRepository(new FragRepositoryID(new DictionaryID(new LifeboatDrive(itemToRescue.DriveCaption), SourceMachineName, WorkingMachineName), itemToRescue.RepositoryName), Canceller);
                }
            }
            if (BadFrags.Any())
            {
                StorageCleaner cleaner = new StorageCleaner(Canceller);
                cleaner.Remove(SourceMachineName, WorkingMachineName, BadFrags);
            }
        }

        private List<DictionaryDTO> GetDTOs(HashSet<ChunkDescription> Chunks)
        {
            DictionaryDTOList ddl = null;
            if (Chunks != null)
            {
                // A null set means every entry for the machine pair is listed.
                ddl = new DictionaryDTOList(SourceMachineName, WorkingMachineName, Chunks, Canceller);
                
            }
            else
            {
                ddl = new DictionaryDTOList(SourceMachineName, WorkingMachineName, Canceller);
            }

            List<DictionaryDTO> ddList = ddl.ToList();
            // Sorting here is what makes the grouping in GetValidatedFrags work; the order within
            // a group does not matter because offsets are re-sorted there.
            ddList.Sort(CompareForStoreSort);
            return ddList;
        }

        // Will cause issues if reversed
        private static int CompareForStoreSort(DictionaryDTO a, DictionaryDTO b)
        {
            // Repository name decides first and drive caption breaks ties, so (3,"D") < (3,"E") <
            // (4,"C") and each repository and drive pair ends up adjacent.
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
