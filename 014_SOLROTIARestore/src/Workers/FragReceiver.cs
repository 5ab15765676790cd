/*
 * Takes a batch of frag file paths and matches each one to a chunk record that is not yet rebuilt.
 * Wanted frags are moved into a per-chunk storage directory on the same drive root, and the rest
 * are deleted. Frag descriptions are parsed from the paths first, the chunk records are fetched in
 * one query, and all counts and file-size updates go through a single write connection. The result
 * lists chunks whose received frag count has reached the file's SourceCount.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SOLROTIA.Backup.Operations;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Database;
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Restore.Notes;
using Directory = SOLROTIA.IO.Directory;
using File = SOLROTIA.IO.File;
using Path = SOLROTIA.IO.Path;
namespace SOLROTIA.Restore.Workers
{
    internal class FragReceiver : RestoreWorker<string[], FragReceiverResult>
    {
        public override string[] WorkItem { get; set; }
        public override FragReceiverResult DoWork()
        {
            var result = new FragReceiverResult
            {
                BytesUnpacked = 0, ChunksReadyForRebuild = new List<ChunkDescription>(), ShouldContinue = false
            };
            // An empty batch returns with ShouldContinue false; a batch that is processed to the
            // end returns it true.
            if (WorkItem.Length == 0)
            {
                LANVADEXLogger.Warn(LogKey.Restore, "Workitem list in frag receiver is empty.");
                return result;
            }

            var sw = new Stopwatch();
            sw.Start();
            // Parsed in WorkItem order, so fragDescList[i] and WorkItem[i] describe the same file,
            // which the loop below relies on.
            var fragDescList = GetFragsDescsFromDisk();

            //We may have incomplete chunk records from a previous restore request, so we have to query anyway
            List<ChunkRecord> touchedChunks = new List<ChunkRecord>(ChunkList.GetAllNotRebuiltChunks(
                fragDescList.Select(f => new ChunkDescription(f.SourceFileGUID, f.ChunkID))));
            //Just in case
            touchedChunks = touchedChunks.Distinct().ToList();
            int alreadyExistDuplicate = 0, unnecessaryFragCount = 0;
            using (var _rdb = RestoreDatabase.OpenForWrite())
            {
                
                for (int i = 0; i < fragDescList.Count; i++)
                {
                    // Linear search on parent storage name and chunk ID; a miss means no
                    // not-yet-rebuilt record exists for this frag.
                    var chunkRecord = touchedChunks.Find(c => c.ParentFile.StorageName == fragDescList[i].SourceFileGUID && c.ChunkID == fragDescList[i].ChunkID);
                    //Are we expecting this frag?
                    if (chunkRecord != null)
                    {
                        // The size is read before the move because WorkItem[i] no longer exists
                        // afterwards. It is measured only while the file's FragSizeBytes is still
                        // 0.
                        int fragLength = chunkRecord.ParentFile.FragSizeBytes == 0 ? (int)File.GetLength(WorkItem[i]) : 0;
                        //move the frag to our storage queue
                        if (!MoveToStorage(fragDescList[i], WorkItem[i]))
                        {
                            // MoveToStorage has already deleted the incoming copy, so a duplicate
                            // is neither counted as received nor stored twice.
                            alreadyExistDuplicate++;
                            continue;
                        }

                        // The first frag of a file with unknown size sets FragSizeBytes and saves
                        // the file record; later frags see a nonzero size and skip this step.
                        if (chunkRecord.ParentFile.FragSizeBytes == 0)
                        {
                            chunkRecord.ParentFile.FragSizeBytes = fragLength;
                            chunkRecord.ParentFile.Update(_rdb);
                        }

                        // Example: with SourceCount 3, the chunk joins the ready list when its
                        // third frag arrives, counting frags from earlier batches that are stored
                        // on the record.
                        chunkRecord.ReceivedFrags++;
                        

                        //Is this chunk ready to be rebuilt
                        if (chunkRecord.ReceivedFrags >= chunkRecord.ParentFile.SourceCount)
                            result.ChunksReadyForRebuild.Add(new ChunkDescription(fragDescList[i].SourceFileGUID,
                                                                                  fragDescList[i].ChunkID));
                    }
                    else
                    {
                        //We don't need this frag because we've already moved all the others.
                        unnecessaryFragCount++;
                        // No not-yet-rebuilt chunk wants this frag, so it is deleted instead of
                        // stored.
                        File.Delete(WorkItem[i]);
                    }
                }

                //save all these chunk records to the database. Be decent and use the same connection.
                foreach(var c in touchedChunks)
                    c.UpdateHelper(_rdb);

               
            }

            if (alreadyExistDuplicate > 0)
                LANVADEXLogger.Warn(LogKey.Restore,
                               string.Format("{0} of {1} frags already exist on disk. Partial unpack or duplicate package?", alreadyExistDuplicate, WorkItem.Length));

            if (unnecessaryFragCount > 0)
                LANVADEXLogger.Warn(LogKey.Restore, string.Format("{0} of {1} frags were for already rebuit files", unnecessaryFragCount, WorkItem.Length));

            sw.Stop();
            LANVADEXLogger.Debug(LogKey.Restore, string.Format("Took {0} seconds to process  {1} frags", sw.Elapsed.TotalSeconds, WorkItem.Length));
            result.ShouldContinue = true;
            return result;
        }

        private bool  MoveToStorage(FragDescription fragDesc, string fragPath)
        {
            
            //unpack to storage directory
            string storageDriveRoot = Path.GetPathRoot(fragPath) + FileSystem.LifeboatFileInfo.RestoreAppDirs.Storage ;
            // The destination is the incoming frag's drive root plus the Storage directory, then
            // SourceFileGUID, then ChunkID, so the move stays on the same root.
            string chunkPath = Path.Combine(Path.Combine(storageDriveRoot, fragDesc.SourceFileGUID.ToString()), fragDesc.ChunkID.ToString());


            if (!Directory.Exists(chunkPath))
                Directory.CreateDirectory(chunkPath);

            var toPath = Path.Combine(chunkPath, fragDesc.ToString()) + ".Jacket";


            // An existing destination means the frag was stored before, so the incoming copy is
            // deleted and false tells the caller not to count it.
            if (File.Exists(toPath))
            {
                File.Delete(fragPath);
                return false;
            }

            File.Move(fragPath, toPath);

            return true;
        }

        private List<FragDescription> GetFragsDescsFromDisk()
        {
            var result = new List<FragDescription>();
            Guid sourceFileGuid; int chunk; int secondPart;
            foreach (var f in WorkItem)
            {
                FileNameHelper.GetFragDescFromPath(f, out sourceFileGuid, out chunk, out secondPart);
                result.Add(new FragDescription(sourceFileGuid, chunk, secondPart));
            }

            return result;
        }
    }
}
