/*
 * Rebuilds one erasure-coded chunk of a backed-up file from the fragments found on the lifeboat
 * drives. DoWork loads the chunk record and skips chunks that are already done, deleting their
 * fragments. Otherwise it gathers the fragments into a processing directory and decodes them. It
 * then moves the decoded chunk into the storage directory, marks the record Completed, and deletes
 * both the processing directory and the stored fragments. Decode marks the chunk FailedRebuilding
 * on non-hash errors, and HandleFail reads that status to fail the parent file too. The restore
 * engine's shared canceller is passed to every drive loop and decoder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;
using SOLROTIA.Operations;
using SOLROTIA.Restore.Notes;
using SOLROTIA.Common.ChunkData;


namespace SOLROTIA.Restore.Workers
{
	internal class ChunkRebuilder : RestoreWorker<ChunkDescription, ChunkRebuildResult>
    {

		#region Public Members
		public override ChunkDescription WorkItem { get; set; }

        /// <summary>
        /// Returns ShouldContinue true only when the chunk was decoded and stored; every other
        /// path, including an exception, returns false, and ChunkRebuilt is null on the exception
        /// and HandleFail paths.
        /// </summary>
        public override ChunkRebuildResult DoWork()
		{
			try
			{
                ChunkRecord chunkRecord = ChunkRecord.Select(WorkItem);

                RestoreChunkInfo chunkInfo;
                List<string> frags;
				ChunkRebuildResult chunkRebuildResult;

                chunkRebuildResult = new ChunkRebuildResult();
                chunkRebuildResult.ShouldContinue = false;

                chunkInfo = new RestoreChunkInfo(WorkItem.SourceFileGUID, WorkItem.ChunkID, RestoreDrive.GetBest() + "\\", CurrentConfig.Instance.MachineStorageName);
                // AlreadyRestored, Completed and Downtime chunks are not rebuilt; their leftover
                // fragments are deleted and the record is handed back unchanged.
                if (chunkRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.AlreadyRestored || chunkRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.Completed || chunkRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.Downtime)
                {
                    CleanStorage(WorkItem);
                    return new ChunkRebuildResult(){ShouldContinue = false, ChunkRebuilt = chunkRecord};
                }

                //if enough frags
                //copy frags and decode
                frags = CopyFragsIntoProcessingDir(chunkInfo);
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    // Erasure decoding needs at least SourceCount fragments; with SourceCount 3,
                    // two distinct fragments stop here with a warning and no change to the
                    // record's status.
                    if (frags.Count >= chunkRecord.ParentFile.SourceCount)
                    {
                        //must decode all frags
                        //chunk decode
                        if (!Decode(chunkRecord, chunkInfo, frags))
                        {
                            return HandleFail(chunkRecord, chunkInfo);
                        }
                    }
                    else
                    {
                        LANVADEXLogger.Warn(LogKey.Restore, "Not enough frags to rebuild the chunk.");
                        return new ChunkRebuildResult(){ShouldContinue = false, ChunkRebuilt = chunkRecord};
                    }

                    sw.Stop();
                    // The logged size is one chunk's share of the file: SizeBytes 104857600 with
                    // SplitCount 4 gives 26214400 bytes, 25600 after the first division by 1024
                    // and 25 MB after the second.
                    LANVADEXLogger.Debug(LogKey.Restore, string.Format("Decode took {0} for a {1} MB file", sw.Elapsed.ToString(), ((chunkRecord.ParentFile.SizeBytes / chunkRecord.ParentFile.SplitCount) / 1024 / 1024d)));

                    // The decoded chunk must leave the processing directory before CleanUp deletes
                    // that directory recursively.
                    MoveToRootStorageDir(chunkInfo);

                    chunkRecord.RestoreStatus = RestoreFiles.RestoreStatusTypes.Completed;
                    chunkRecord.StatusModifiedDate = DateTime.Now;
                    chunkRecord.Update();

                    CleanUp(chunkInfo);
                    // Stored fragments are deleted only after the record is saved as Completed, so
                    // a failure before this point, such as Update throwing, leaves the fragments
                    // on the drives.
                    CleanStorage(WorkItem);

                    return new ChunkRebuildResult(){ShouldContinue = true, ChunkRebuilt = chunkRecord};
                }
            }
			catch (Exception ex)
			{

				SOLROTIA.Logging.LANVADEXLogger.Error(LogKey.Restore, "ChunkRebuilder error.", ex);
				return new ChunkRebuildResult(){ShouldContinue = false};
			}
		}

        /// <summary>
        /// Replaces any file already at the chunk's storage path and creates its directory if
        /// needed before moving the decoded output there.
        /// </summary>
        private void MoveToRootStorageDir(RestoreChunkInfo chunkInfo)
        {
            if (SOLROTIA.IO.File.Exists(chunkInfo.StorageFullName))
            {
                SOLROTIA.IO.File.Delete(chunkInfo.StorageFullName);
            }
            if (!SOLROTIA.IO.Directory.Exists(SOLROTIA.IO.Path.GetDirectoryName(chunkInfo.StorageFullName)))
            {
                SOLROTIA.IO.Directory.CreateDirectory(SOLROTIA.IO.Path.GetDirectoryName(chunkInfo.StorageFullName));
            }
            SOLROTIA.IO.File.Move(chunkInfo.ProcessingFullName, chunkInfo.StorageFullName);
        }

        /// <summary>
        /// The copy worker visits each lifeboat drive; fragments with the same name on several
        /// drives are collapsed by FileNameComparer, so the count checked against SourceCount is
        /// not inflated.
        /// </summary>
        private static List<string> CopyFragsIntoProcessingDir(RestoreChunkInfo chunkInfo)
        {
            CopyFragsToProcessingDir worker = new CopyFragsToProcessingDir(chunkInfo);
            LocalMachine.LifeboatDriveLoop(worker, RestoreEngine.EngineCanceller);
            return worker.Frags.Distinct(new FileNameComparer()).ToList();
        }

        /// <summary>
        /// Deletes the whole processing directory; any failure, including one raised while logging
        /// the first, is logged and swallowed, so cleanup never fails the rebuild.
        /// </summary>
        private static void CleanUp(RestoreChunkInfo chunkInfo)
		{
			try
			{
                try
                {
                    SOLROTIA.IO.Directory.Delete(chunkInfo.ProcessingDir, true);
                }
                catch (Exception deleteEx)
                {
                    LANVADEXLogger.Error(LogKey.Restore, "Unable to delete soemthing during chunk rebuilder.cleanup.", deleteEx);
			}
			}
			catch (Exception e1)
			{
				LANVADEXLogger.Error(LogKey.Restore, "Unable to delete soemthing during chunk rebuilder.cleanup.", e1);
			}
		}

        /// <summary>
        /// Removes this chunk's fragments from every lifeboat drive; errors are logged and never
        /// propagate.
        /// </summary>
        private static void CleanStorage(ChunkDescription chunk)
        {
            try
            {
                LocalMachine.LifeboatDriveLoop(new ChunkFragDeleter(chunk), RestoreEngine.EngineCanceller);
            }
            catch (Exception deleteEx)
            {
                LANVADEXLogger.Error(LogKey.Restore, "Unable to delete soemthing during rebuilder.storage.cleanup.", deleteEx);
            }
        }
        
        /// <summary>
        /// Returns true when the decoder has written the chunk to ProcessingFullName. With exactly
        /// SourceCount fragments one decode is attempted; with more, subsets of SourceCount
        /// fragments are tried in turn so a bad fragment can be left out.
        /// </summary>
        private static bool Decode(ChunkRecord chunkRecord, RestoreChunkInfo chunkInfo, List<string> fragNames)
        {
            // With 5 fragments and SourceCount 3, up to 10 subsets of 3 are tried; only an
            // SHA512_PT_HASH_INVALID error moves on to the next subset, and any other error marks
            // the chunk FailedRebuilding and stops.
            if (fragNames.Count > chunkRecord.ParentFile.SourceCount)
            {
                Combination currComb = new Combination(fragNames.Count, chunkRecord.ParentFile.SourceCount);
                string[] testFrags = new string[chunkRecord.ParentFile.SourceCount];

                bool foundGood = false;
                int numOfTrys = 0;

                while (currComb != null)
                {
                    testFrags = currComb.ApplyTo(fragNames.ToArray());
                    FileErasureDecoder decoder = new FileErasureDecoder(new List<string>(testFrags), chunkInfo.ProcessingFullName, RestoreEngine.EngineCanceller);
                    decoder.DoWork();

                    switch (decoder.Result)
                    {
                        case OpResults.Success:
                            foundGood = true;
                            break;
                        case OpResults.Error:
                            if (decoder.ErrorType != OpErrorTypes.SHA512_PT_HASH_INVALID)
                            {
                                //not hash error, or not all frags being good error
                                LogError(decoder, chunkInfo.StorageName, chunkRecord.ParentFile.SourcePath);
                                chunkRecord.RestoreStatus = RestoreFiles.RestoreStatusTypes.FailedRebuilding;
                                chunkRecord.Update();
                                return false;
                            }

                			// When Successor returns null the while condition ends the search with
                			// foundGood still false.
                			currComb = currComb.Successor();
                			numOfTrys++;
                            continue;					
                        case OpResults.Cancel:
                            LANVADEXLogger.Info(LogKey.Restore, "Exiting the decoder due to Cancel");
                            return false;
                        default:
                            throw new UnknownOpResultException();
                    }
                    // Reached only on Success, since the error branch continues and Cancel
                    // returns.
                    if (foundGood)
                    {
                        break;
                    }	
                }

                if (!foundGood)
                {
                    // Every subset failed the hash check: the failure count rises but
                    // RestoreStatus is left as is, so HandleFail does not fail the parent file.
                    chunkRecord.FailedDecodeCount++;
                    chunkRecord.Update();
                    LANVADEXLogger.Warn(LogKey.Restore, string.Format("Tried to decode file: {0} ChunkID: {1} with {2} combinations and still failed", chunkRecord.ParentFile.StorageName, chunkRecord.ChunkID, numOfTrys));
                    return false;
                }			
            }
            else
            {
                // DoWork only calls Decode with at least SourceCount fragments, so on that path
                // the count here equals SourceCount.
                if (fragNames.Count < chunkRecord.ParentFile.SourceCount)
                {
                    LANVADEXLogger.Error(LogKey.Restore, "We are trying to rebuild a chunk and we don't have the minimum number of frags! How did we get here?", new Exception("Not Enough Frags"));
                }

                FileErasureDecoder decoder = new FileErasureDecoder(
                       fragNames.GetRange(0, chunkRecord.ParentFile.SourceCount),
                       chunkInfo.ProcessingFullName, RestoreEngine.EngineCanceller);
                decoder.DoWork();

                switch (decoder.Result)
                {
                    case OpResults.Success:
                        return true;
                    case OpResults.Error:
                        // A hash failure only bumps FailedDecodeCount; unlike the subset search,
                        // no error in this branch sets FailedRebuilding.
                        if(decoder.ErrorType == OpErrorTypes.SHA512_PT_HASH_INVALID)
                        {
                            chunkRecord.FailedDecodeCount++;
                            chunkRecord.Update();
                        }
                        LogError(decoder, chunkInfo.StorageName, chunkRecord.ParentFile.SourcePath);
                        return false; 
                    case OpResults.Cancel:
                        LANVADEXLogger.Info(LogKey.Restore, "Exiting the Decoder due to cancel");
                        return false;
                    default:
                        throw new UnknownOpResultException();
                }
            }

            // Reached only after a subset decoded successfully.
            return true;
        }

		private static void LogError(OperationBase op, Guid name, string path)
		{
			LANVADEXLogger.Error(LogKey.Restore,
				string.Format("Error when rebuilding chunk. MachineStorageName: {0}, SourceName: {1}, Operation: {2}",
				name, path, op.GetType().Name),
				op.Error);
		}

        /// <summary>
        /// On cancellation nothing is changed and the processing directory is kept; otherwise a
        /// chunk that Decode marked FailedRebuilding fails its parent file as well, and the
        /// processing directory is deleted.
        /// </summary>
        private static ChunkRebuildResult HandleFail(ChunkRecord chunkRecord, RestoreChunkInfo info)
        {
            if (!RestoreEngine.EngineCanceller.IsCancellationPending)
            {
                if(chunkRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.FailedRebuilding)
                {
                    chunkRecord.ParentFile.RestoreStatus = RestoreFiles.RestoreStatusTypes.FailedRebuilding;
                    chunkRecord.ParentFile.Update();
                }

                CleanUp(info);
            }
            return new ChunkRebuildResult(){ShouldContinue = false};
        }

		#endregion
    
    }

    /// <summary>
    /// Carries the chunk record that a check found ready to rebuild.
    /// </summary>
    public class ChunkRebuildCheckerResult : RestoreWorkResult
    {
        public ChunkRecord ChunkReadyToBeRebuilt { get; set; }
    }

    /// <summary>
    /// ChunkRebuilt holds the chunk record on the skip, shortage and success paths.
    /// </summary>
    public class ChunkRebuildResult : RestoreWorkResult
    {
        public ChunkRecord ChunkRebuilt { get; set; }
    }

}
