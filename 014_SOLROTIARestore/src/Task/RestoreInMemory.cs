/*
 * Rebuilds a whole file in memory from one chunk's fragments and writes it under the restore
 * folder. DoWork loads the chunk and file records and has the drive loop gather fragments into
 * memory. RestoreFile then tries fragment combinations until one decodes; the result has its
 * jacket removed, is decrypted and, if marked, decompressed. MoveToRestoreDir picks a free path
 * and writes the bytes. A success, or a failure that counts as final, sets the status of both
 * records and deletes the stored fragments; earlier failures only raise FailedDecodeCount on the
 * chunk record.
 */
using System.Diagnostics;
using SOLROTIA.Common.Drive;
using SOLROTIA.Database.Record;
using SOLROTIA.Restore.Notes;
using SOLROTIA.Restore.Workers;
using System;
using System.Collections.Generic;
using System.IO;

using SOLROTIA.Logging;
using SOLROTIA.Common;
using SOLROTIA.IO;
using SOLROTIA.FileSystem;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Operations.BaseOperations;
using Path = SOLROTIA.IO.Path;
using File = SOLROTIA.IO.File;
using Directory = SOLROTIA.IO.Directory;

namespace SOLROTIA.Restore.Task
{
    class RestoreInMemory : RestoreWorker<Common.ChunkData.ChunkDescription, FileRebuildResult>
    {
        /// <summary>
        /// With 2, a general error raises FailedDecodeCount from 0 to 1, then from 1 to 2; the
        /// third error, seen with the count already at 2, marks the file ErrorDuringRestore.
        /// </summary>
        const int RetryLimit = 2;

        /// <summary>
        /// Scratch buffers allocated fresh on each RestoreFile attempt. Decode stages alternate
        /// between them, and the MemoryStream that RestoreFile returns wraps one of these arrays
        /// rather than a copy.
        /// </summary>
        private byte[] Buffer1;
        private byte[] Buffer2;

        #region Overrides of RestoreWorker

        public override Common.ChunkData.ChunkDescription WorkItem { get; set; }
        public override FileRebuildResult DoWork()
        {
            FileRebuildResult output = new FileRebuildResult();

            // Starts as failure; only the path where the file is written sets ShouldContinue to
            // true.
            output.ShouldContinue = false;

            Database.Restore.Record.ChunkRecord chunkRecordPassIn = null;
            RestoreFiles rebuildingRecord = null;

            try
            {
                if (RestoreEngine.EngineCanceller.IsCancellationPending) { return output; }

                RestoreChunkInfo chunkInfo = new RestoreChunkInfo(WorkItem.SourceFileGUID,
                                                                  WorkItem.ChunkID,
                                                                  RestoreDrive.GetBest() + "\\",
                                                                  CurrentConfig.Instance.MachineStorageName);

                chunkRecordPassIn = Database.Restore.Record.ChunkRecord.Select(WorkItem);
                rebuildingRecord = RestoreFiles.Select(WorkItem.SourceFileGUID);

                // The copy action runs under the drive loop with the engine's canceller, and the
                // gathered fragments are read back from copyAction.Frags.
                ILogicalDriveWorkers.CopyFragsToMemory copyAction = new ILogicalDriveWorkers.CopyFragsToMemory(chunkInfo, rebuildingRecord.SourceCount);
                LocalMachine.LifeboatDriveLoop(copyAction, RestoreEngine.EngineCanceller);


                Stopwatch timer = new Stopwatch(); timer.Start();
                // RestoreFile returns null when cancelled. MoveToRestoreDir returns an empty
                // string on cancellation, when no path fits, or on any exception, which sends
                // control to the else branch.
                string targetLocation = MoveToRestoreDir(rebuildingRecord, RestoreFile(new InMemoryFrags(copyAction.Frags, chunkRecordPassIn.ParentFile.SourceCount),
                                                                chunkRecordPassIn.ParentFile.SourceCount,
                                                                chunkRecordPassIn.ParentFile.ErasureCount, EncryptionType.AES256));

                // An empty target means nothing was written. The file is marked failed only when
                // the engine is not cancelling, so a cancelled run leaves the records unchanged.
                if (targetLocation != string.Empty)
                {
                    RestoreNotes.Instance.AddRestoreToDriveIfNeeded(Path.GetPathRoot(targetLocation));
                    SetSucessAndCleanup(chunkRecordPassIn);
                    timer.Stop();
                    // Integer division: a 5,500,000-byte file is logged as 5 MB.
                    LANVADEXLogger.Debug((LogKey)500, String.Format("Took {0} seconds to rebuild  {1} MB file in memory.", timer.Elapsed.TotalSeconds, chunkRecordPassIn.ParentFile.SizeBytes / 1024 / 1024));
                    output.ShouldContinue = true;
                    output.RebuiltFileRecord = rebuildingRecord;
                    return output;
                }
                else if (!RestoreEngine.EngineCanceller.IsCancellationPending)
                {
                    SetAsErrorRebuildingAndCleanup(chunkRecordPassIn);
                }
                output.RebuiltFileRecord = rebuildingRecord;
                return output;
            }
            catch (OutOfMemoryException ex)
            {

                // An out-of-memory failure that reaches here leaves both the records' status and
                // FailedDecodeCount unchanged.
                return new FileRebuildResult() { ShouldContinue = false, RebuiltFileRecord = rebuildingRecord };
            }
            catch (DivideByZeroException divideByZeroException)
            {
                // A divide-by-zero always counts as a failed decode, with no RetryLimit check and
                // no error status. Because ChunkRebuildChecker needs SourceCount +
                // FailedDecodeCount fragments, each increment demands one more fragment before the
                // chunk is tried again.
                chunkRecordPassIn.FailedDecodeCount += 1;
                chunkRecordPassIn.Update();
                return new FileRebuildResult() { ShouldContinue = false, RebuiltFileRecord = rebuildingRecord };
            }
            catch (Exception ex)
            {
                // A failure before the chunk record was loaded changes no record.
                if (chunkRecordPassIn != null)
                {
                    if (!RestoreEngine.EngineCanceller.IsCancellationPending)
                    {
                        if (chunkRecordPassIn.FailedDecodeCount < RetryLimit)
                        {
                            chunkRecordPassIn.FailedDecodeCount += 1;
                            chunkRecordPassIn.Update();
                        }
                        else
                        {
                            
                            LANVADEXLogger.Error((LogKey)500, "Error Rebuilding File in memory", ex, true);
                            SetAsErrorRebuildingAndCleanup(chunkRecordPassIn);
                        }
                    }

                }
                // Unlike the other failure paths, this one returns RebuiltFileRecord as null.
                return new FileRebuildResult { ShouldContinue = false, RebuiltFileRecord = null };
            }
        }

        /// <summary>
        /// Marks the file and then the chunk Completed, saving each with Update, before deleting
        /// the stored fragments.
        /// </summary>
        private void SetSucessAndCleanup(Database.Restore.Record.ChunkRecord chunkRecord)
        {

            chunkRecord.ParentFile.RestoreStatus = RestoreFiles.RestoreStatusTypes.Completed;
            chunkRecord.ParentFile.Update();

            chunkRecord.RestoreStatus = RestoreFiles.RestoreStatusTypes.Completed;
            chunkRecord.Update();

            CleanStorage(chunkRecord.ParentFile.StorageName);
        }
        /// <summary>
        /// Same order as SetSucessAndCleanup, but with status ErrorDuringRestore.
        /// </summary>
        private void SetAsErrorRebuildingAndCleanup(Database.Restore.Record.ChunkRecord chunkRecord)
        {

            chunkRecord.ParentFile.RestoreStatus = RestoreFiles.RestoreStatusTypes.ErrorDuringRestore;
            chunkRecord.ParentFile.Update();

            chunkRecord.RestoreStatus = RestoreFiles.RestoreStatusTypes.ErrorDuringRestore;
            chunkRecord.Update();

            CleanStorage(chunkRecord.ParentFile.StorageName);
        }

        /// <summary>
        /// Deletes the fragments stored under this storage name through the drive loop. Any
        /// exception is logged and swallowed, so a cleanup failure does not change the restore's
        /// result.
        /// </summary>
        private static void CleanStorage(Guid storageName)
        {
            try
            {
                RestoreFileInfo restoreFileLocation = new RestoreFileInfo(storageName, RestoreDrive.GetBest() + "\\", CurrentConfig.Instance.MachineStorageName);
                LocalMachine.LifeboatDriveLoop(new Restore.FragDeleter(restoreFileLocation), RestoreEngine.EngineCanceller);
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error((LogKey)500, "Unable to delete soemthing during rebuilder.storage.cleanup.", e);
            }

        }

        #endregion
        /// <summary>
        /// The inner loop tries combinations until one decodes. The outer loop repeats the whole
        /// attempt after an out-of-memory wait of 1000 ms. Divide-by-zero and other errors are
        /// rethrown to DoWork unless the engine is cancelling, in which case null is returned.
        /// </summary>
        public MemoryStream RestoreFile(InMemoryFrags frags, int sourceCount, int erasureCount, EncryptionType encType)
        {
            bool retry = false;
            do
            {
                try
                {
                    // Allocated inside the retry loop so that an out-of-memory failure here is
                    // caught and retried after the wait.
                    Buffer1 = new byte[10487040];
                    Buffer2 = new byte[10487040];

                    List<byte[]> Frags = null;
                    int[] neededFrags = null;

                    Exception exceptionEncountered = null;
                    do
                    {
                        try
                        {
                            exceptionEncountered = null;
                            // neededFrags receives the fragment indices the decoder uses for this
                            // combination.
                            Frags = frags.GetNextCombination(out neededFrags);
                            MemoryStream[] readerStreams = BaseEncoder.GetMemoryReaders(Frags, frags.FragLength, sourceCount);
                            // Decoded output of FragLength * sourceCount bytes goes into Buffer1;
                            // for example, 4 sources with 1,000-byte fragments fill 4,000 bytes.
                            MemoryStream[] writerStreams = BaseEncoder.GetMemoryWriters(Buffer1, frags.FragLength * sourceCount, sourceCount);

                            BaseEncoder.Decode(neededFrags, frags.FragLength, readerStreams, writerStreams, () => { return false; });

                            // RemoveJacket reads Buffer1 and writes into Buffer2. Decryption then
                            // writes back into Buffer1, and decompression writes into Buffer2.
                            var jacketHeader = BaseJacketizer.RemoveJacket(Buffer1, frags.FragLength * sourceCount, Buffer2);
                            // Payload length is the decoded length minus 256 and the header's
                            // padding: with the 4,000 bytes above and padding 44, 3,700 bytes go
                            // to decryption.
                            var fileLenNoJacket = frags.FragLength * sourceCount - 256 - jacketHeader.Padding;

                            // Uses the jacket header's encryption type, not the encType argument.
                            // The return value is used as the number of decrypted bytes in
                            // Buffer1.
                            int encryptedLength = BaseEncryptor.Decrypt(Buffer2,
                                                                                 fileLenNoJacket,
                                                                                 Buffer1,
                                                                                 jacketHeader.EncryptionType,
                                                                                 RestoreNotes.Instance.EncryptData[1],
                                                                                 RestoreNotes.Instance.EncryptData[0]);


                            if (jacketHeader.CompressionType != CompressionType.NoCompression)
                            {
                                int outFileLen = BaseCompressor.Decompress(Buffer1, encryptedLength, Buffer2);

                                // The stream covers only the decompressed bytes in Buffer2.
                                return new MemoryStream(Buffer2, 0, outFileLen);
                            }
                            return new MemoryStream(Buffer1, 0, encryptedLength);
                        }
                        catch (DivideByZeroException divException)
                        {
                            exceptionEncountered = divException;
                        }
                        catch (Exception exception)
                        {
                            exceptionEncountered = exception;
                        }
                    } while (exceptionEncountered != null && frags.MoreCombinations);
                    // Once combinations run out, only the last combination's exception is
                    // rethrown; earlier ones are discarded.
                    if (exceptionEncountered != null)
                    {
                        throw exceptionEncountered;
                    }
                }
                catch (OutOfMemoryException oomException)
                {
                    // The outer do-while repeats only through this flag, which is never reset.
                    // After the first out-of-memory, attempts go on until one succeeds,
                    // cancellation is seen, or another exception leaves the method.
                    retry = true;
                    LANVADEXLogger.Warn((LogKey)500, "Out of memory exception when restoring file in memory. Wait and try again.");
                    EngineState.PerfWait(1000, "Out of memory waiting for more memory and trying again.", RestoreEngine.EngineCanceller);
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                    {
                        return null;
                    }

                }
                catch (DivideByZeroException divEx)
                {
                    if (!RestoreEngine.EngineCanceller.IsCancellationPending)
                    {
                        // Rethrown so that DoWork's divide-by-zero catch counts the failed decode.
                        throw divEx;
                    }
                    break;
                }
                catch (Exception ex)
                {
                    if (!RestoreEngine.EngineCanceller.IsCancellationPending)
                    {
                        LANVADEXLogger.Error((LogKey)500, "Error restoring file in memory", ex);
                        throw ex;
                    }
                    break;
                }
            } while (retry);
            // Reached only when a failure during cancellation breaks out of the loop.
            return null;
        }

        /// <summary>
        /// Writes the stream's bytes to a path derived from the file record and returns that path.
        /// Returns an empty string on cancellation, when no candidate path fits the length limits,
        /// or, after logging, when any step throws.
        /// </summary>
        private static string MoveToRestoreDir(RestoreFiles fileRecord, MemoryStream memStream)
        {
            try
            {
                if (RestoreEngine.EngineCanceller.IsCancellationPending) 
                    return string.Empty;

                string driveLetter = RestoreDrive.GetBest() + "\\";
                // Principle-state files keep their source path with ':' replaced by ' Drive', so
                // C:\Docs\a.txt becomes C Drive\Docs\a.txt. Other states go under a name starting
                // 'All Recovered Deleted Files from the'.
                string target = Path.Combine(RestoreNotes.GetRestoreToSubFolder(driveLetter), ((Shared.FileState)fileRecord.FileStateID == Shared.FileState.Principle) ? string.Format("{0}", fileRecord.SourcePath.Replace(":", " Drive")) : string.Format("All Recovered Deleted Files from the {0}", fileRecord.SourcePath.Replace(":", " Drive")));

                string path, name;
                if (File.Exists(target))
                {
                    path = Path.GetDirectoryName(target);
                    name = Path.GetFileName(target);
                    // An existing file gets a .Duplicate suffix numbered by Directory.GetFileCount
                    // over names matching *name* in that folder.
                    target = target + ".Duplicate" + Directory.GetFileCount(path, "*" + name + "*");
                }
                // Used when the full path is over 260 characters or its directory part is over
                // 248. The first fallback is the bare file name under the restore subfolder, the
                // second is the file name at the drive root, and otherwise an empty string is
                // returned.
                if (target.Length > 260 || (target.Length - Path.GetFileName(target).Length) > 248)
                {
                    target = Path.Combine(RestoreNotes.GetRestoreToSubFolder(driveLetter), Path.GetFileName(target));
                    if (target.Length > 260)
                    {
                        target = Path.Combine(driveLetter, Path.GetFileName(target));
                        if (target.Length > 260)
                        {
                            return "";
                        }
                    }
                    // Checked again because the fallback location may already hold a file with the
                    // same name.
                    if (File.Exists(target))
                    {
                        target = target + ".Duplicate" + Directory.GetFileCount(Path.GetDirectoryName(target), "*" + Path.GetFileName(target) + "*");
                    }
                }


                try
                {
                    if (!Directory.Exists(Path.GetDirectoryName(target)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                    }
                }
                catch (Exception ex)
                {
                    // Only an exception whose message is exactly 'Already exists' is tolerated.
                    // After a random wait of 1 to 299 ms the directory is checked and created once
                    // more; any other error is rethrown to the outer catch.
                    if (ex.Message != "Already exists")
                    {
                        throw ex;
                    }
                    Random rnd = new Random();
                    EngineState.PerfWait(rnd.Next(1, 300), "Wait before trying to check and create directory again.", RestoreEngine.EngineCanceller);

                    if (!Directory.Exists(Path.GetDirectoryName(target)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                    }
                }

                try
                {
                    using (var fs = File.Create(target))
                    {
                        // ToArray copies the stream's bytes, and the write length is the stream's
                        // Length.
                        fs.Write(memStream.ToArray(), 0, (int)memStream.Length);
                    }
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error((LogKey)500, "Error InMemoryRestore", ex);
                    throw ex;
                }
                return target;
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error((LogKey)500, "Error moving file to Lifeboat Restore directory", e,true);
                return "";
            }
        }

        /// <summary>
        /// Orders paths by ascending fragment ID, parsed from each path.
        /// </summary>
        static int CompareByFragID(string s1, string s2)
        {
            int frag1 = FileNameHelper.GetFragIDFromPath(s1);
            int frag2 = FileNameHelper.GetFragIDFromPath(s2);
            if (frag1 == frag2)
                return 0;
            if (frag1 > frag2)
                return 1;
            else
                return -1;
        }
    }
}
