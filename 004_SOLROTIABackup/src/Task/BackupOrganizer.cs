/*
 * Runs backup passes on a dedicated low-priority thread. Each pass cleans the local processing
 * directories and, on the first pass of this instance, resumes a large file left under local
 * processing. It then takes each ClientSourceFile the strategist yields, waits while the outgoing
 * queue is full, and processes it. The strategist, perf controller, processor and preprocessor are
 * built once in the constructor and reused by every pass. At the end of a pass IsBusy and
 * FilesPendingTransferSignal.IsBackupWorking are lowered, the shared chunk and read-write buffers
 * are released and BackupPassComplete fires; a corrupt client database ends the pass early and is
 * reported through OnCorruptClientDatabase.
 */
using System;
using System.Linq;
using System.Threading;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.ILogicalDriveWorkers;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Record;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Operations;
using SOLROTIA.Shared;

using SOLROTIA.Backup.Strategy;
using PriorityIO = SOLROTIA.IO.PriorityIO;

namespace SOLROTIA.Backup.Task
{

    public partial class BackupOrganizer : CancellableObject
    {
        /// <summary>
        /// Raised with null EventArgs at the end of every pass, whether it finished, was cancelled
        /// or stopped on an error.
        /// </summary>
        public event EventHandler<EventArgs> BackupPassComplete;

        private BackupStrategist strategist;
        private BackupPerfController perfController;
        private BackupProcessor backupProcessor;
        private BackupPreprocessor backupPreprocessor;
        /// <summary>
        /// Holds only the thread most recently started by BackupAndRepairScannedFilesAsync, and
        /// that is the one InterruptJoinAbort acts on.
        /// </summary>
        private System.Threading.Thread actionThread;
        public bool IsBusy { get; private set; }
        /// <summary>
        /// Stays true until the first pass of this instance begins, so interrupted-file recovery
        /// runs at most once per instance even when later passes are started.
        /// </summary>
        private bool isStartup = true;

        public event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;


        /// <summary>
        /// All four helpers share the canceller oc, so one CancelAsync reaches them all; the same
        /// perfController instance is handed to the processor.
        /// </summary>
        public BackupOrganizer(OperationCanceller oc)
            : base(oc)
        {
            strategist = new BackupStrategist(oc);
            perfController = new BackupPerfController();
            backupProcessor = new BackupProcessor(CurrentConfig.Instance.CryptoData[1],
                                                  CurrentConfig.Instance.CryptoData[0],
                                                  EncryptionType.AES,
                                                  HashType.CRC32,
                                                  perfController,
                                                  oc);
            backupPreprocessor = new BackupPreprocessor(oc);
        }

        /// <summary>
        /// Each call starts a new Lowest-priority thread and returns at once; callers such as
        /// BackupAndScanAdmin check IsBusy first so passes do not overlap.
        /// </summary>
        public void BackupAndRepairScannedFilesAsync()
        {
            actionThread = new System.Threading.Thread(BackupAndRepairScannedFiles);
            actionThread.Name = "BackupAndRepairScannedFilesAsync";
            actionThread.Priority = ThreadPriority.Lowest;
            actionThread.Start();
        }

        /// <summary>
        /// Catches every exception, so the cleanup lines after the outer try always run, and the
        /// method never throws to its caller.
        /// </summary>
        public void BackupAndRepairScannedFiles()
        {
            try
            {
                IsBusy = true;
                //Every new thread cleans up their own local processing to be safe
                FileDeleter fd = new FileDeleter(new BackupDirs(CurrentConfig.Instance.MachineStorageName).LocalProcessing, "*");
                LocalMachine.LifeboatDriveLoop(fd, Canceller);

                //Only at startup.
                if(isStartup)
                {
                    isStartup = false;
                    ClientSourceFile interrupted = GetInterruptedFileFromDisk();
                    if(interrupted != null){
                        if(interrupted.SizeBytes != null){
                            // Only an interrupted file whose SizeBytes is known and above 10485760
                            // is resumed here; a null or smaller size skips this step. ProcessFile
                            // gets true here where the main loop passes false.
                            if((long)interrupted.SizeBytes > 10485760)
                            {
                                if(IsOutgoingFull())
                                    WaitForOutgoing();
                                ProcessFile(interrupted, true);
                            }
                        }
                    }
                }

                // Each item taken from the strategist is returned to ClientSourceFilePool in the
                // finally block, whether it was processed, failed or skipped by a cancellation
                // break.
                foreach (ClientSourceFile work in strategist.BackupStrategistList())
                {
                    // Set on each item, before the cancellation check, so it is already true once
                    // the strategist has yielded anything.
                    FilesPendingTransferSignal.IsBackupWorking = true;
                    // Breaking here still runs the cleanup after the outer try, because the
                    // break leaves the loop normally.
                    if (IsCancellationPending == true) break;
                    try
                    {
                        try
                        {
                            if (IsOutgoingFull())
                                WaitForOutgoing();

                            // WaitForOutgoing can return on cancellation with the queue still
                            // full, so cancellation is checked again before processing.
                            if (IsCancellationPending == true) break;

                            ProcessFile(work, false);
                        }
                        catch (NoUsableDrivesException ex)
                        {
                            LANVADEXLogger.Error(LogKey.Backup, "No usable drives for backup", ex, true);
                            // This item is not retried: after the wait it is only freed and the
                            // loop moves on to the next one.
                            EngineState.WorkWait(1800000, Canceller);
                        }
                        catch (CorruptClientDatabaseException)  //At this level and below we must kill the backup thread and contribute to thread cancellation state.
                        {
                            // Buffers are released before rethrowing so the outer catch can report
                            // the corruption; the cleanup after the outer try releases them again.
                            ReusableReadWriteBuffer.ReleaseAll();
                            ResuableChunkBuffer.ReleaseAll();
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other error is logged and followed by a wait of 60000 before the
                            // next item, so one bad file does not end the pass.
                            LANVADEXLogger.Error(LogKey.Backup, "Backup organizer unknown error.", ex, true);
                            EngineState.WorkWait(60000, Canceller);
                        }
                    }
                    finally
                    {
                        ClientSourceFilePool.Free(work);
                    }
                }
            }
            catch (CorruptClientDatabaseException ex)
            {
                // With no subscriber the exception ends the pass without being logged.
                if(OnCorruptClientDatabase != null)
                    OnCorruptClientDatabase(this, new CorruptClientDBEventArgs(ex));
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Backup, "BackupAndRepairScannedFiles error", ex, true);
            }
            FilesPendingTransferSignal.IsBackupWorking = false;
            IsBusy = false;
            ReusableReadWriteBuffer.ReleaseAll();
            ResuableChunkBuffer.ReleaseAll();
            if (BackupPassComplete != null)
                BackupPassComplete(this, null);
        }

        ///<summary>
        /// Returns null if none found.
        ///</summary>
        private ClientSourceFile GetInterruptedFileFromDisk()
        {
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                // Only the first *.Contents file on the first drive that has one is used. Its name
                // must parse as a Guid, otherwise the Guid constructor throws FormatException to
                // the caller's outer catch.
                foreach (String path in Directory.GetFiles(drive.BackupLocalProcessingDir(CurrentConfig.Instance.MachineStorageName), "*.Contents"))
                {
                    var storageName = new Guid(Path.GetFileNameWithoutExtension(path));
                    var csf = ClientSourceFile.SelectByStorageName(storageName.ToString(), Canceller);
                    return csf;
                }
            }
            return null;
        }

        /// <summary>
        /// If the preprocessor finds the file unmodified, the contents are rewound and processed,
        /// with or without the compression stream. If it is modified, the record is marked Modified
        /// and the result passed in comes back unchanged. SourceCount and ErasureCount from
        /// CSFRecord are passed straight to the processor.
        /// </summary>
        private BackupResult BackupFile(ClientSourceFile csf, bool isFirstFile, BackupBookkeeper bkp,
            BackupResult result, CompressionInstructions compIns, FragFileHandler fragHandler)
        {
            PriorityIO.SetBackground();
            // The chunk buffer and contents stream are disposed when the using block ends, before
            // the priority goes back to normal.
            using (var buffer = new ResuableChunkBuffer())
            using (var contentsStreamWrapper = WorkingStreamFactory.GetContentsStream(bkp, Canceller))
            {
                bkp.RefreshFileInfo();
                if (!backupPreprocessor.IsModified(csf, bkp.FileInfo, contentsStreamWrapper.BaseStream, isFirstFile))
                {
                    // IsModified may have read the contents to the end to hash them.
                    contentsStreamWrapper.BaseStream.Position = 0;
                    bkp.SyncFileInfoToClientSourceFile();
                    // Only Compressed goes through the compression stream; every other type is
                    // processed without it.
                    if (compIns.CompressionType == CompressionType.Compressed)
                    {
                        using (var compressionWrapper = WorkingStreamFactory.GetCompressionStream(bkp))
                        {
                            result = backupProcessor.ProcessWithCompression
                                (contentsStreamWrapper.BaseStream, fragHandler,
                                    bkp.CSFRecord.SourceCount, bkp.CSFRecord.ErasureCount, buffer.Value, compIns, compressionWrapper.BaseStream);
                        }
                    }
                    else
                    {
                        result = backupProcessor.Process(contentsStreamWrapper.BaseStream, fragHandler, bkp.CSFRecord.SourceCount, bkp.CSFRecord.ErasureCount, buffer.Value);
                    }
                }
                else
                {
                    // Under cancellation the Modified state is not written, so the record keeps
                    // its earlier state.
                    if (!IsCancellationPending)
                    {
                        SetAsModified(bkp);
                    }
                }
            }
            PriorityIO.SetNormal();
            return result;
        }

        /// <summary>
        /// Updates the record's state, then takes a pooled ClientSourceFile for the same FullPath,
        /// inserts it and returns it to the pool, keeping every Get paired with a Free.
        /// </summary>
        private static void SetAsModified(BackupBookkeeper bkp)
        {
            bkp.CSFRecord.UpdateFileState(FileState.Modified);
            ClientSourceFile csf = ClientSourceFilePool.Get(bkp.CSFRecord.FullPath);
            csf.Insert();
            ClientSourceFilePool.Free(csf);
        }

        /// <summary>
        /// Interrupt wakes the thread if it is blocked in a sleep, wait or join; Abort follows only
        /// if it has not ended within timeoutMS. Nothing happens if no thread was ever started.
        /// </summary>
        public void InterruptJoinAbort(int timeoutMS)
        {
            if (actionThread != null)
            {
                actionThread.Interrupt();
                if (!actionThread.Join(timeoutMS))
                {
                    actionThread.Abort();
                    LANVADEXLogger.Warn(LogKey.Backup, "BackupOrganizer aborted.");
                }
            }
        }

        /// <summary>
        /// Polls once a minute and logs only on entering and leaving the full state. On
        /// cancellation it returns at once, even if the queue is still full.
        /// </summary>
        private void WaitForOutgoing()
        {
            bool loggedFull = false;
            while (IsOutgoingFull())
            {
                if(!loggedFull)
                {
                    LANVADEXLogger.Info(LogKey.Backup, "Outgoing directory is full.  Sleeping the backup thread.");
                    loggedFull = true;
                }
                if(IsCancellationPending)
                    break;
                EngineState.WorkWaitMinutes(1, Canceller);
            }
            if(loggedFull)
                LANVADEXLogger.Info(LogKey.Backup, "Outgoing now has room. Resuming the backup thread.");
        }

        private bool IsOutgoingFull()
        {
            return BackupDrive.IsOutgoingQueueFull(CurrentConfig.Instance.MachineStorageName, Canceller);
        }

        private void CheckAndCleanJunk()
        {
            BackupDrive.LogAndDeleteAllJunkInOutgoing(CurrentConfig.Instance.MachineStorageName, Canceller);
        }
    }
}
