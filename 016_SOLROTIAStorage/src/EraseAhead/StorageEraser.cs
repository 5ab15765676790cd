/*
 * Frees space on a drive by deleting frag files held for other source machines until the drive no
 * longer needs bytes freed. Erase pulls candidates lazily: GetRandomInfiniteRepositoryDirectories
 * cycles through the source-machine directories under the working machine's backup root, and
 * GetFragRepositoriesToErase picks the last-sorted file in each one, removing directories it finds
 * empty. After deleting, ReconcileIndexes groups the removed paths by dictionary and has
 * HandleSeletedRepositories drop their repository records from each dictionary database.
 * SourceMachinesDecayed accumulates across calls on the same instance.
 */
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Storage.Repository;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SOLROTIA.Storage.EraseAhead
{

    public class StorageEraser: CancellableObject
    {
        /// <summary>
        /// Distinct source machine GUIDs, added in order of first erasure and never cleared by this
        /// class.
        /// </summary>
        public List<Guid> SourceMachinesDecayed { get; set; }

        public StorageEraser(OperationCanceller oc):base(oc)
        {
            this.SourceMachinesDecayed = new List<Guid>();
        }

        /// <summary>
        /// Returns the bytes freed on disk, or -1 if cancelled inside the loop; in that case files
        /// already deleted are not reconciled in the dictionary databases.
        /// </summary>
        public long Erase(LifeboatDrive ld, Guid workingMachine)
        {
            var eraseFilePathList = new List<string>();
            var eraseSize = 0L;
            Stopwatch sw = new Stopwatch();
            sw.Start();

            foreach(var proposedRepPath in GetFragRepositoriesToErase(ld, workingMachine))
            {
                LANVADEXLogger.Debug(LogHelper.TraceKey, "Erasing Ahead: " + proposedRepPath);

                if (this.IsCancellationPending)
                    return -1; 

                // Measured before the delete and rounded to the drive's cluster size, so the total
                // reflects space actually released rather than file length.
                eraseSize += File.GetSizeOnDisk(proposedRepPath, ld.ClusterSize);

                File.Delete(proposedRepPath);

                eraseFilePathList.Add(proposedRepPath);
                // The machine whose frags these were, for Eraser.ReportToPeers to tell.
                Guid sourceMachine = FragRepository.GetRepositoryIDFromPath(proposedRepPath).DictionaryID.SourceMachine;
                if (!SourceMachinesDecayed.Contains(sourceMachine))
                    SourceMachinesDecayed.Add(sourceMachine);
                
                // Checked only after a deletion, so at least one file is removed whenever any
                // candidate exists.
                if(ld.BytesNeededToFreeBuffer <= 0)
                {
                    break;
                }
            }
            sw.Stop();
            LANVADEXLogger.Warn(LogHelper.TraceKey, $"Took {sw.Elapsed} to erase {eraseSize / 1024d / 1024d} MB");
              
            // Runs even when nothing was erased; an empty list gives ReconcileIndexes nothing to
            // do.
            ReconcileIndexes(ld.Caption, workingMachine, eraseFilePathList);

            return eraseSize;
        }

        /// <summary>
        /// Each run of consecutive sorted paths sharing a DictionaryID becomes one batch of
        /// repository names, and each batch is handled once. For example, sorted paths for
        /// dictionaries A, A, B give batch A with two names, then batch B with one.
        /// </summary>
        private void ReconcileIndexes(String driveLetter, Guid workingMachine, List<String> erasedFragRepositoryPaths)
        {
            LANVADEXLogger.Debug(LogHelper.TraceKey, "Erase Ahead: reconciling MFTS.");

            var dictionaryFragDescriptions = new Dictionary<Guid,List<Shared.FragData.FragDescription>>();

            DictionaryID currentDictionaryID = null;
            FragRepositoryID currentRepID = null;
            FragRepositoryID previousRepID = null;
            var currentRepositoryIDsDeleted = new List<int>();


            foreach (var repPath in erasedFragRepositoryPaths.OrderBy(f => f))
            {
                currentRepID = FragRepository.GetRepositoryIDFromPath(repPath);

                if (currentDictionaryID == null)
                {
                    currentDictionaryID = currentRepID.DictionaryID;
                }

                if (currentDictionaryID == currentRepID.DictionaryID)
                {
                    currentRepositoryIDsDeleted.Add(currentRepID.Name);
                    previousRepID = currentRepID;
                    continue;
                }
                else
                {
                    // previousRepID still belongs to the batch just finished, so that batch's
                    // dictionary is the one updated.
                    HandleSeletedRepositories(previousRepID, currentRepositoryIDsDeleted);

                    //preapre for new delete computer
                    currentRepositoryIDsDeleted.Clear();
                    currentDictionaryID = currentRepID.DictionaryID;          
                    currentRepositoryIDsDeleted.Add(currentRepID.Name);
                    previousRepID = currentRepID;
                }
            }

            //Whatever is left on last iteration
            if (currentRepositoryIDsDeleted.Any())
            {
                // currentRepID is the last path processed, which belongs to this final batch.
                HandleSeletedRepositories(currentRepID, currentRepositoryIDsDeleted);
            }
        }

        private void HandleSeletedRepositories(FragRepositoryID RepositoryID, List<int> repositoriesDeleted)
        {
            // If the repository's directory has since been removed, for example because
            // GetFragRepositoriesToErase deleted it when it became empty, the whole dictionary
            // database is deleted instead.
            var theDirectory = IO.Path.GetDirectoryName(FragRepository.GetRepositoryPath(RepositoryID));
            //If directory is no longer exist there is no need to be updated.
            if (!Directory.Exists(theDirectory))
            {
                //Only delete the database records. No need to delete the file itmes if the directory is deleted
                DictionaryDatabase.DeleteDatabase(RepositoryID.DictionaryID);
                return;
            }

            using (var writer = new DictionaryWriter(RepositoryID.DictionaryID, Canceller))
            {
                // A corrupt database is rescued first, then the whole method runs again with a
                // fresh writer.
                if (writer.IsDBCorrupt)
                {
                    StorageRescuer.Rescue(RepositoryID.DictionaryID.Drive, RepositoryID.DictionaryID.SourceMachine, RepositoryID.DictionaryID.WorkingMachine, Canceller);
                    //Let's try it again.
                    HandleSeletedRepositories(RepositoryID, repositoriesDeleted);
                    return;
                }

                writer.Delete(repositoriesDeleted);
            }
        }

        private IEnumerable<String> GetFragRepositoriesToErase(LifeboatDrive drive, Guid workingMachine)
        {
            foreach (var repPath in GetRandomInfiniteRepositoryDirectories(drive, workingMachine))
            {
                var filesInRepo = Directory.GetFiles(repPath, "*").ToList();
                // Remove the frag repository if it is empty so the next frag repository is attempted.
                if (!filesInRepo.Any())
                {
                    Directory.Delete(repPath);
                    continue;
                }

                // Only one file per directory visit is chosen, the one sorting last by full path,
                // so repeated passes remove files from each source in turn.
                var toBeDeleted = filesInRepo.OrderByDescending(p => p).FirstOrDefault();
                if(toBeDeleted != null)
                {
                    //At the end of the day, this is the selected frag to be deleted
                    yield return toBeDeleted;
                }
            }
        }

        /// <summary>
        /// Re-lists the source-machine directories after every full pass, so it ends only on
        /// cancellation or when a re-listing finds none, such as after empty ones were deleted.
        /// </summary>
        private  IEnumerable<String> GetRandomInfiniteRepositoryDirectories(LifeboatDrive drive, Guid workingMachine)
        {
            //the backup root is    < DRIVE LETTER >:\storage\< WORKING MACHINE >

            var backupRootDir = drive.BackupRemoteStorageDir(workingMachine);
            var sourceMachines = new List<string>();

            do
            {
                //The backup root
                // <backup root>\< SOURCE MACHINE >
                sourceMachines = Directory.GetDirectories(backupRootDir, "*").ToList();
                sourceMachines.Randomize();
                foreach (var sourceMachine in sourceMachines)
                {
                    if (this.IsCancellationPending)
                        yield break;
                    yield return sourceMachine;
                }
            }
            while (!this.IsCancellationPending && sourceMachines.Count > 0);
        }
    }
}
