/*
 * Stores a batch of frags on a drive for one source peer and local machine. Store opens the
 * dictionary for that pair and returns early if it is corrupt. Otherwise it plans a repository
 * slot for every frag with CalcRepositoryLocations and registers the plan in the dictionary. It
 * then appends the frags the dictionary reports as written to their repository files and sums the
 * bytes added. Frags the dictionary already knew are checked against their repositories, re-put
 * where missing, and any repository found inconsistent is handed to StorageRescuer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Threading;
using SOLROTIA.Common.Computer;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.Storage.Repository;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Logging;

namespace SOLROTIA.Storage.Writers
{
    public class NewStorageResult
    {
        public bool IsNewSourcePeer { get; set; }
        public bool IsStorageDatabaseCorrupt {get; set; }
        public long StorageWrittenBytes {get; set; }
    }

    public class NewStorageHandler : CancellableObject
    {
        public NewStorageHandler(OperationCanceller oc) : base(oc) { }

        public NewStorageResult Store(LifeboatDrive storageDrive, Guid sourcePeer, Guid localMachineName, List<Frag> fragsToStore)
        {
            var databaseID = new DictionaryID(storageDrive, sourcePeer, localMachineName);

            using (DictionaryWriter writer = new DictionaryWriter(databaseID, Canceller))
            {
                if (writer.IsDBCorrupt)
                {
                    return new NewStorageResult() { 
                        IsStorageDatabaseCorrupt = true 
                    };
                }

                // Free slots are requested past the repository header, with the same 10485760-byte
                // limit that CalcRepositoryLocations uses to roll over to the next repository.
                var repoLocs = writer.GetFreeRepositoryLocations(FragRepository.FragRepositoryHeaderLength, 10485760);

                List<DictionaryDTO> writtenFrags = CalcRepositoryLocations(repoLocs, fragsToStore);
                var result = writer.AddNewFrags(writtenFrags);

                long writtenBytes = 0;
                List<Frag> currentFragCache = new List<Frag>();
                int previousRepositoryName = -1;

                // Consecutive DTOs that share a repository are collected and written with one Put.
                // If a repository reappears after a different one, it gets a second Put. Each frag
                // is matched back by Description, and Find takes the first match.
                foreach (var dto in result.WrittenFrags)
                {
                    if (previousRepositoryName == -1)
                    {
                        previousRepositoryName = dto.RepositoryName;
                    }
                    if (dto.RepositoryName == previousRepositoryName)
                    {
                        currentFragCache.Add(fragsToStore.Find(f => f.Description == dto.Description));
                    }
                    else
                    {
                        writtenBytes += AddFragsToRepository(databaseID, currentFragCache, previousRepositoryName);

                        currentFragCache.Clear();
                        currentFragCache.Add(fragsToStore.Find(f => f.Description == dto.Description));

                        previousRepositoryName = dto.RepositoryName;
                    }
                }

                // Flushes the last run, which the loop never writes because writing only happens
                // when the repository changes.
                if (currentFragCache.Any())
                {
                    writtenBytes += AddFragsToRepository(databaseID, currentFragCache, previousRepositoryName);
                    currentFragCache.Clear();
                }

                // Frags already in the dictionary may be missing from their repository, so they
                // are checked after all new data has been written.
                if (result.ExistingFrags.Any())
                {
                    EngineState.PerfWait(125, "existing frag handler", Canceller);
                    HandleExistingFrags(fragsToStore, databaseID, writer, result);
                }

                return new NewStorageResult() { 
                    IsNewSourcePeer = result.IsNewSourcePeer, 
                    IsStorageDatabaseCorrupt = result.IsStorageDatabaseCorrupt,
                    StorageWrittenBytes = writtenBytes
                };
            }
        }

        private static void HandleExistingFrags(List<Frag> fragsToStore, DictionaryID DatabaseID, DictionaryWriter dictionaryWriter, DictionaryWriteResult dictionaryResult)
        {
            List<DictionaryDTO> currentSus = new List<DictionaryDTO>();
            var brokenRepos = new HashSet<FragRepositoryID>();

            FragRepositoryID previousRepositoryID = null;

            var retryFrags = new List<Frag>();

            // Sorting by repository and offset groups each repository's DTOs together, so each
            // group is checked with one read of its file.
            foreach (var dto in dictionaryResult.ExistingFrags.OrderBy(d => d.RepositoryName).ThenBy(d => d.RepositoryOffset))
            {
                if (previousRepositoryID == null)
                {
                    previousRepositoryID = new FragRepositoryID(DatabaseID, dto.RepositoryName);
                }

                if (previousRepositoryID != new FragRepositoryID(DatabaseID, dto.RepositoryName))
                {
                    AttemptToFixRepository(fragsToStore, DatabaseID, currentSus,
                        brokenRepos, previousRepositoryID, retryFrags);

                    previousRepositoryID = new FragRepositoryID(DatabaseID, dto.RepositoryName);
                    currentSus.Clear();
                    currentSus.Add(dto);
                    
                    previousRepositoryID = new FragRepositoryID(DatabaseID, dto.RepositoryName);
                }
                else
                {
                    currentSus.Add(dto);
                }
            }

            // The final group is checked here because the loop only checks a group when the next
            // repository starts. ExistingFrags is non-empty whenever Store calls this method, so
            // previousRepositoryID is set.
            AttemptToFixRepository(fragsToStore, DatabaseID, currentSus,
                        brokenRepos, previousRepositoryID, retryFrags);

            // Rescue runs only after every group is checked and the missing frags are re-put.
            foreach (var br in brokenRepos)
            {
                StorageRescuer.RescueSingleRepository(dictionaryWriter, new FragRepository(br));
            }
        }

        private static void AttemptToFixRepository(List<Frag> fragsToStore, DictionaryID DatabaseID, 
            List<DictionaryDTO> dtosToTest, HashSet<FragRepositoryID> badRepositories, 
            FragRepositoryID lastRepositoryID, List<Frag> fragsToAdd)
        {

            var rep = new FragRepository(lastRepositoryID);

            List<DictionaryDTO> currentDos = new List<DictionaryDTO>();

                try
                {
                    // If the file cannot be parsed, it is deleted and currentDos stays empty, so
                    // every DTO in the group is treated as missing.
                    currentDos = rep.GetAllDTOs();
                }
                catch (InvalidFragRepositoryException)
                {
                    SOLROTIA.IO.File.Delete(FragRepository.GetRepositoryPath(lastRepositoryID));
                }

            foreach (var testDTO in dtosToTest)
            {
                // A DTO whose entry is found in the repository needs no work.
                if (currentDos.Contains(testDTO))
                {
                    continue;
                }
                else if (testDTO.RepositoryOffset == rep.Length) //test if the DTO is corrupt because it was overwritten
                {
                    // fragsToAdd holds one frag at a time, so each missing frag is appended on its
                    // own and the list is cleared.
                    fragsToAdd.Add(fragsToStore.Find(f => f.Description == testDTO.Description));
                    rep.Put(fragsToAdd);
                    fragsToAdd.Clear();
                }
                else //if not, the repository is corrupt
                {
                    // The repository is marked for rescue, and the missing frag is still appended.
                    badRepositories.Add(rep.ID);
                    fragsToAdd.Add(fragsToStore.Find(f => f.Description == testDTO.Description));
                    rep.Put(fragsToAdd);
                    fragsToAdd.Clear();
                }
            }
        }

        private static int AddFragsToRepository(DictionaryID DatabaseID, List<Frag> fragCache, int previousRepositoryName)
        {
            FragRepository fr = new FragRepository(new FragRepositoryID(DatabaseID, previousRepositoryName));
            // The return value is the growth in SizeOnDisk across the Put, so it counts header
            // bytes as well as frag data.
            int startSizeOnDisk = fr.SizeOnDisk;
            fr.Put(fragCache);
            return fr.SizeOnDisk - startSizeOnDisk;
        }

        public static List<DictionaryDTO> CalcRepositoryLocations(List<RepositoryLocation> storesAndOffsets, IEnumerable<Frag> fragsToStore)
        {
            var dictionaryEncodedFrags = new List<DictionaryDTO>();
            // Sorting orders the free locations, and the list needs at least one entry because
            // index 0 is read before any entry is added.
            storesAndOffsets.Sort();

            int currentStore = 0;

            foreach (Frag f in fragsToStore)
            {
                // A frag is placed at the current offset even if it pushes the offset past the
                // limit. Only the next frag moves on to the next store. For example, at offset
                // 10485700 a 100-byte frag still goes to this store, and the one after it goes to
                // the next store.
                if (storesAndOffsets[currentStore].Offset >= 10485760)
                {
                    currentStore++;
                }
                // When the stores run out, a new location is created with a name one higher than
                // the last one and an offset of 0.
                if (currentStore >= storesAndOffsets.Count)
                {
                    storesAndOffsets.Add(new RepositoryLocation(
                        storesAndOffsets[currentStore - 1].Name + 1, 0
                        ));
                }

                dictionaryEncodedFrags.Add(new DictionaryDTO(f.Description, 
                    FragHasher.MD5ToGuid(f.Data, f.Data.Length), f.Data.Length,
                    storesAndOffsets[currentStore].Name, storesAndOffsets[currentStore].Offset));
                
                // The offset advances by one header plus the data length, so the next frag starts
                // right after this one.
                storesAndOffsets[currentStore].Offset += FragRepository.FragRepositoryHeaderLength + f.Data.Length;
            }

            return dictionaryEncodedFrags;
        }
    }
}
