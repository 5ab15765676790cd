/*
 * Turns the stored chunks of one backed-up file back into the original file in a restore folder.
 * DoWork copies the chunks from the lifeboat drives into a processing directory. It then stitches,
 * dejackets, decrypts, optionally decompresses and hash-checks them before moving the result into
 * the restore folder. Dejacket stores the header's compression and encryption types in
 * myRestoreFileInfo, which the later steps read, so the steps must run in this order. On any
 * failed step the record becomes FailedRebuilding unless cancellation is pending; only success
 * marks it Completed and deletes the fragments from storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;
using SOLROTIA.Operations;
using SOLROTIA.Restore.Notes;
using SOLROTIA.IO;

namespace SOLROTIA.Restore.Workers
{
	class FileRebuilder : RestoreWorker<Guid, FileRebuildResult>
	{
		#region Private Members

		/// <summary>
		/// Paths and header types of the file being rebuilt; created at the start of DoWork and
		/// filled in by Dejacket, so every step method shares it.
		/// </summary>
		private RestoreFileInfo myRestoreFileInfo;

		#endregion

		#region Public Members

		public override Guid WorkItem { get; set; }

		/// <summary>
		/// Returns ShouldContinue true only after the file is verified, moved and recorded as
		/// Completed.
		/// </summary>
		public override FileRebuildResult DoWork()
		{
            // Loaded outside the try, so a failing Select propagates to the caller instead of
            // being logged here.
            RestoreFiles fileRecord = RestoreFiles.Select(WorkItem);
			try
			{
                FileRebuildResult result = new FileRebuildResult();
                result.RebuiltFileRecord = fileRecord;
                result.ShouldContinue = false;

                this.myRestoreFileInfo = new RestoreFileInfo(this.WorkItem, RestoreDrive.GetBest() + "\\", CurrentConfig.Instance.MachineStorageName);

                // Files that are already restored, completed or in Downtime are not rebuilt; only
                // their stored fragments are deleted.
                if (fileRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.AlreadyRestored ||
                    fileRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.Completed ||
                    fileRecord.RestoreStatus == RestoreFiles.RestoreStatusTypes.Downtime)
                {
                    CleanStorage(this.myRestoreFileInfo);
                    return new FileRebuildResult(){ShouldContinue = false, RebuiltFileRecord = fileRecord};
                }

                //if enough frags
                //copy frags and rebuild
                List<string> chunks = CopyChunksIntoProcessingDir(myRestoreFileInfo);

                //Stitch
                if (!Stitch(chunks))
                {
                    // A step that failed because of cancellation leaves the record's status
                    // untouched; any other failure marks it FailedRebuilding.
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                        return new FileRebuildResult(){ShouldContinue = false, RebuiltFileRecord = fileRecord};
                    else
                        return this.SetAsErrorRebuildingAndReturn(fileRecord);
                }

                //Dejacket
                if (!Dejacket())
                {
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                        return new FileRebuildResult(){ShouldContinue = false, RebuiltFileRecord = fileRecord};
                    else
                        return this.SetAsErrorRebuildingAndReturn(fileRecord);
                }

                //Decrypt
                if (!DecryptContents())
                {
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                        return new FileRebuildResult(){ShouldContinue = false, RebuiltFileRecord = fileRecord};
                    else
                        return this.SetAsErrorRebuildingAndReturn(fileRecord);
                }

                //Decompress
                if (this.myRestoreFileInfo.CompressionType != CompressionType.None)
                {
                    if (!DecompressContents())
                    {
                        if (RestoreEngine.EngineCanceller.IsCancellationPending)
                            return new FileRebuildResult(){ShouldContinue = false, RebuiltFileRecord = fileRecord};
                        else
                            return this.SetAsErrorRebuildingAndReturn(fileRecord);
                    }
                }

                //Check against hash
                if (!CheckTheHash(fileRecord.SourceHashType, fileRecord.SourceHash))
                {
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                        return new FileRebuildResult(){ShouldContinue = false, RebuiltFileRecord = fileRecord};
                    else
                        return this.SetAsErrorRebuildingAndReturn(fileRecord);
                }
  
                //Move to BUILD folder
                string finalDestination = MoveToRestoreDir(fileRecord, myRestoreFileInfo);
                // MoveToRestoreDir returns an empty string for every failure, including paths too
                // long to fit even at the drive root.
                if (string.IsNullOrWhiteSpace(finalDestination))
                {
                    LANVADEXLogger.Error(LogKey.Restore, string.Format("Could not move rebuilt file to restore directory: {0}", fileRecord.SourcePath), new Exception("Error rebuilding file"));
                    return this.SetAsErrorRebuildingAndReturn(fileRecord);
                }

                //Everything went o.k. and we have the file moved to the BUILD directory
                //update SQL Lite, then delete stuff from storage drive
                fileRecord.RestoreStatus = RestoreFiles.RestoreStatusTypes.Completed;
                fileRecord.Update();
                // The restore drive is taken from the path the file actually landed on.
                RestoreNotes.Instance.AddRestoreToDriveIfNeeded(Path.GetPathRoot(finalDestination));
                CleanStorage(myRestoreFileInfo);

                return new FileRebuildResult(){ShouldContinue = true, RebuiltFileRecord = fileRecord};
			}
			catch (Exception ex)
			{
                // Any unexpected exception, including one rethrown by CopyChunksIntoProcessingDir,
                // ends as FailedRebuilding.
                LANVADEXLogger.Error(LogKey.Restore, "Error rebuilding File: " + fileRecord.StorageName, ex, true);
                return this.SetAsErrorRebuildingAndReturn(fileRecord);
			}

		}

		/// <summary>
		/// Deletes this file's fragments from all lifeboat drives; failures are logged and
		/// swallowed.
		/// </summary>
		private static void CleanStorage(RestoreFileInfo restoreFileInfo)
		{
			try
			{
				LocalMachine.LifeboatDriveLoop(
					new FragDeleter(restoreFileInfo),
					RestoreEngine.EngineCanceller);
			}
			catch (Exception deleteEx)
			{
				LANVADEXLogger.Error(LogKey.Restore, "Unable to delete soemthing during rebuilder.storage.cleanup.", deleteEx);
			}
		}

        /// <summary>
        /// Builds the destination under the restore subfolder of the drive holding the contents and
        /// moves the file there, returning the path used or an empty string on failure.
        /// </summary>
        private static string MoveToRestoreDir(RestoreFiles fileRecord, RestoreFileInfo rFileInfo)
        {
            try
            {
                string drive = Path.GetPathRoot(rFileInfo.ContentsFullName);
                string correctBuildfolder = Notes.RestoreNotes.GetRestoreToSubFolder(drive);
                // FileStateID 1 keeps the source path; other states go under a folder of recovered
                // deleted files. For SourcePath C:\Docs\a.txt the name is C Drive\Docs\a.txt or
                // All Recovered Deleted Files from the C Drive\Docs\a.txt; replacing the colon
                // makes the name relative, so Combine places it under the build folder instead of
                // returning the rooted source path.
                string buildFile = Path.Combine(correctBuildfolder, (byte)fileRecord.FileStateID == 1 
                    ? string.Format("{0}", fileRecord.SourcePath.Replace(":", " Drive")) 
                    : string.Format("All Recovered Deleted Files from the {0}", fileRecord.SourcePath.Replace(":", " Drive")));

                // An existing file is kept; the new one gets .Duplicate plus the GetFileCount
                // result for names containing the original file name.
                if (File.Exists(buildFile))
                {
                    var dest = Path.GetDirectoryName(buildFile);
                    var filePattern = Path.GetFileName(buildFile);

                    buildFile = buildFile + ".Duplicate" + SOLROTIA.IO.Directory.GetFileCount(dest, "*" + filePattern + "*");
                }

                // 260 and 248 are the Windows limits for a full path and for its directory part. A
                // path that is too long first drops the source folders and goes straight into the
                // build folder, then into the drive root, and fails if even that is over 260.
                if (buildFile.Length > 260 || buildFile.Length - Path.GetFileName(buildFile).Length > 248)
                {
                    buildFile = Path.Combine(correctBuildfolder, Path.GetFileName(buildFile));

                    if (buildFile.Length > 260)
                    {
                        buildFile = Path.Combine(drive, Path.GetFileName(buildFile));
                        if (buildFile.Length > 260)
                        {
                            return "";
                        }
                    }
                    // The flattened name can collide with another file, so the duplicate check is
                    // repeated.
                    if (File.Exists(buildFile))
                    {
                        buildFile = buildFile + ".Duplicate" + SOLROTIA.IO.Directory.GetFileCount(Path.GetDirectoryName(buildFile), "*" + Path.GetFileName(buildFile) + "*");
                    }
                }

                try
                {
                    if (!Directory.Exists(Path.GetDirectoryName(buildFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(buildFile));
                    }
                }
                catch (Exception ex)
                {
                    // Only an "Already exists" failure is retried, after a random pause between 1
                    // and 299 so that workers creating the same directory at once are spread
                    // apart; other errors reach the outer catch and yield an empty string.
                    if (ex.Message != "Already exists")
                    {
                        throw ex;
                    }
                    Random rand = new Random();
                    EngineState.PerfWait(rand.Next(1, 300), "Wait before trying to check and create directory again.", RestoreEngine.EngineCanceller);

                    //try again
                    if (!Directory.Exists(Path.GetDirectoryName(buildFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(buildFile));
                    }
                }

                try
                {
                    File.Move(rFileInfo.ContentsFullName, buildFile, true);
                } catch(Exception moveEx)
                {
                    // A failed move still counts as success when the destination exists; the
                    // leftover source is then removed.
                    if(! File.Exists(buildFile))
                    {
                        throw moveEx;
                    }
                    else
                    {
                        if (File.Exists (rFileInfo.ContentsFullName))
			                File.Delete(rFileInfo.ContentsFullName); //attempt cleanup, but don't worry if we don't delete it, we are done with it already
                    }
                }

                return buildFile;
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Restore, "Error moving file to Lifeboat Restore directory", ex);
                return "";
            }
        }

		/// <summary>
		/// Hashes the restored contents with the recorded hash type and compares the result with
		/// the source hash using C#'s ordinal, case-sensitive string inequality.
		/// </summary>
		private bool CheckTheHash(HashType hashType, string sourceHash)
		{
            FileHasher hasher = new FileHasher(myRestoreFileInfo.ContentsFullName, hashType, RestoreEngine.EngineCanceller);
			hasher.DoWork();

			switch (hasher.Result)
			{
				case OpResults.Success:
					if (hasher.Hash != sourceHash)
					{
						LANVADEXLogger.Error(LogKey.Restore, string.Format("Invalid hash.  MachineStorageName: {0}", myRestoreFileInfo.StorageName), new Exception("Invalid hash in file.  File is corrupt."));
						return false;
					}
					break;
				case OpResults.Error:
					LogError(hasher);
					return false;
				case OpResults.Cancel:
					return false;
				default:
					throw new UnknownOpResultException();
			}

			return true;
		}

		/// <summary>
		/// Decompresses the contents file in place by path; an error is logged, and both error and
		/// Cancel return false.
		/// </summary>
		private bool DecompressContents()
		{			
			FileDecompressor decompressor = new FileDecompressor(myRestoreFileInfo.ContentsFullName, RestoreEngine.EngineCanceller);
			decompressor.DoWork();

			switch (decompressor.Result)
			{
				case OpResults.Success:
					break;
				case OpResults.Error:
					LogError(decompressor);
					return false;
				case OpResults.Cancel:
					return false;
				default:
					throw new UnknownOpResultException();
			}

			return true;
		}

        /// <summary>
        /// Reads the EncryptionType set by Dejacket, and unlike the other steps passes no canceller
        /// to its operation.
        /// </summary>
        private bool DecryptContents()
        {
            FileDecryptor decryptor = new FileDecryptor(this.myRestoreFileInfo.ContentsFullName, this.myRestoreFileInfo.EncryptionType, RestoreNotes.Instance.EncryptData[1], RestoreNotes.Instance.EncryptData[0]);
            decryptor.DoWork();

            switch (decryptor.Result)
            {
                case OpResults.Success:
                    return true;
                case OpResults.Error:
                    LogError(decryptor);
                    return false;
                case OpResults.Cancel:
                    return false;
                default:
                    throw new UnknownOpResultException();
            }
        }

		/// <summary>
		/// On success copies the jacket header's compression and encryption types into
		/// myRestoreFileInfo for the decrypt and decompress steps.
		/// </summary>
		private bool Dejacket()
		{
            FileDejacketizer dejacketizer = new FileDejacketizer(this.myRestoreFileInfo.ContentsFullName, this.myRestoreFileInfo.ProcessingFullName, RestoreEngine.EngineCanceller);
			dejacketizer.DoWork();

			switch (dejacketizer.Result)
			{
				case OpResults.Success:
					this.myRestoreFileInfo.CompressionType = dejacketizer.HeaderData.CompressionType;
					this.myRestoreFileInfo.EncryptionType = dejacketizer.HeaderData.EncryptionType;
					break;
				case OpResults.Error:
					LogError(dejacketizer);
					return false;
				case OpResults.Cancel:
					return false;
				default:
					throw new UnknownOpResultException();
			}

			return true;
		}

		private bool Stitch(List<string> chunks)
		{
            // One chunk needs no stitching, and an empty list also returns true here.
            if (chunks.Count > 1)
            {
                FileStitcher stitcher = new FileStitcher(
                   myRestoreFileInfo.ProcessingFullName, chunks, RestoreEngine.EngineCanceller);
                stitcher.DoWork();

                switch (stitcher.Result)
                {
                    case OpResults.Success:
                        break;
                    case OpResults.Error:
                        LogError(stitcher);
                        return false;
                    case OpResults.Cancel:
                        return false;
                    default:
                        throw new UnknownOpResultException();
                }
            }
            
			return true;
		}

		private void LogError(OperationBase op)
		{
			LANVADEXLogger.Error(LogKey.Restore,
				string.Format("Error when rebuilding file. MachineStorageName: {0}, Operation: {1}",
				myRestoreFileInfo.StorageName, op.GetType().Name),
				op.Error);
		}

        /// <summary>
        /// Collects chunk paths from every lifeboat drive and copies each into the processing
        /// directory under its file name. A name found on two drives is copied twice to one path,
        /// the second copy replacing the first, and Distinct then leaves one entry. Access and IO
        /// errors are logged and the chunks copied so far are returned; other exceptions are
        /// rethrown.
        /// </summary>
        private static List<string> CopyChunksIntoProcessingDir(RestoreFileInfo restoreFileInfo)
        {
            var chunks = new List<string>();

            try
            {
                ChunkGetter worker = new ChunkGetter(restoreFileInfo.StorageName);
                LocalMachine.LifeboatDriveLoop(worker, RestoreEngine.EngineCanceller);

                foreach (var chunk in worker.Chunks)
                {
                    // ProcessingDir is joined by plain concatenation, so it must end with a
                    // separator.
                    string pChunkLoc = restoreFileInfo.ProcessingDir + SOLROTIA.IO.Path.GetFileName(chunk);

                    if (SOLROTIA.IO.File.Exists(pChunkLoc))
                    {
                        SOLROTIA.IO.File.Delete(pChunkLoc);
                    }

                    if (!SOLROTIA.IO.Directory.Exists(Path.GetDirectoryName(pChunkLoc)))
                    {
                        SOLROTIA.IO.Directory.CreateDirectory(Path.GetDirectoryName(pChunkLoc));
                    }

                    SOLROTIA.IO.File.Copy(chunk, pChunkLoc);

                    chunks.Add(pChunkLoc);
                }
            }
            catch (UnauthorizedAccessException UAex)
            {
                LANVADEXLogger.Error(LogKey.Restore, "Error copying chunks into processing directory " + restoreFileInfo.ProcessingDir, UAex);
            }
            catch (System.IO.IOException IOex)
            {
                LANVADEXLogger.Error(LogKey.Restore, "Error copying chunks into processing directory " + restoreFileInfo.ProcessingDir, IOex);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Restore, "Error copying chunks into processing directory " + restoreFileInfo.ProcessingDir, ex);
                throw ex;
            }

            return chunks.Distinct(new FileNameComparer()).ToList();
        }

        /// <summary>
        /// Marks the record FailedRebuilding and saves it before returning a stop result.
        /// </summary>
        private FileRebuildResult SetAsErrorRebuildingAndReturn(RestoreFiles fileRecord)
        {
            fileRecord.RestoreStatus = RestoreFiles.RestoreStatusTypes.FailedRebuilding;
            fileRecord.Update();
            return new FileRebuildResult(){ShouldContinue = false, RebuiltFileRecord = fileRecord};
        }
        
        #endregion
    }
}
