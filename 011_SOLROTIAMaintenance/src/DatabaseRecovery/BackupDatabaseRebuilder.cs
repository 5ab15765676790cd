/*
 * Rebuilds the local backup database from source-file records held by the control server.
 * DatabaseRebuilder runs Rebuild once on its worker thread, logs any exception, raises
 * OnRebuildComplete unless cancellation is pending, and then cancels its own thread.
 * BackupDatabaseRebuilder first refreshes the drive table. It then pages through server records,
 * using the last StorageName of each batch as the next starting point, and converts each record
 * into a ClientSourceFile tied to a currently known drive. Each batch is bulk inserted and its
 * pooled objects are freed. After the last batch it makes up to 20 attempts to move the rebuilt
 * database into its regular location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.MaintenanceService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Record;
using SOLROTIA.Logging;
using SOLROTIA.Shared;

namespace SOLROTIA.Maintenance.DatabaseRecovery
{
    public abstract class DatabaseRebuilder : WorkerThread
    {
        public DatabaseRebuilder(string name)
            : base(name)
        {

        }

        /// <summary>
        /// Raised from the finally block, so it fires after a failed Rebuild as well as a
        /// successful one, unless cancellation is pending; subscribers cannot treat it as proof of
        /// success.
        /// </summary>
        public event EventHandler<EventArgs> OnRebuildComplete;

        protected override void DoWork()
        {
            try
            {
                Rebuild();
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.Archive, "Error rebuilding database.", e);
            }
            finally
            {
                // The finally block keeps the completion event firing even when Rebuild threw; a
                // pending cancellation suppresses it.
                if (!IsCancellationPending)
                {
                    if (OnRebuildComplete != null)
                        OnRebuildComplete(this, null);

                }
            }

            // Runs after every Rebuild outcome, so the worker makes a single rebuild pass.
            ThreadCanceller.CancelAsync();
        }

        protected abstract void Rebuild();
    }

    public class BackupDatabaseRebuilder : DatabaseRebuilder
    {

        public BackupDatabaseRebuilder() : base("BackupDatabaseRebuilder") { }

        protected override void Rebuild()
        {
            LANVADEXLogger.Warn(LogKey.Archive, "Starting backup database rebuild process.");

            // The drives added or updated here are the only ones that records are matched against
            // in ConvertToClientSourceFile, so this step must come before the paging loop.
            var driveUpdater = new DriveTableUpdater(true);
            LocalMachine.LifeboatDriveLoop(driveUpdater);
            // Guid.Empty asks the server for the first page. Each later page starts from the
            // StorageName of the previous batch's last record, and the loop stops when the server
            // returns null or an empty list.
            Guid lastStorageNameBatch = Guid.Empty;
            // while there are more records to iterate
            for (List<ServerSourceFile2> serverSourceFiles = GetNextSourceFiles(lastStorageNameBatch);
                 serverSourceFiles != null && serverSourceFiles.Any();
                 serverSourceFiles = GetNextSourceFiles(serverSourceFiles.Last().StorageName))
            {
                // Cancellation is checked before converting each batch and again after its insert,
                // so a stop never leaves a batch half-built.
                if (ThreadCanceller.IsCancellationPending)
                {
                    return;
                }

                // get all of the records from the batch
                List<ClientSourceFile> clientSourceFiles = new List<ClientSourceFile>();
                // Records that fail conversion come back as null and are dropped without a log
                // entry.
                foreach (ServerSourceFile2 serverSourceFile in serverSourceFiles)
                {
                    //Convert it
                    var clientSrcFile = ConvertToClientSourceFile(serverSourceFile, driveUpdater.DrivesAddedOrUpdated);

                    //If the convert was successful, add the file to the list
                    if (clientSrcFile != null)
                    {
                        clientSourceFiles.Add(clientSrcFile);
                    }
                }
                
                //Do a bulk insert
                ClientSourceFile.BulkInsertForRebuild(clientSourceFiles, ThreadCanceller);

                // The objects came from ClientSourceFilePool, so they go back to the pool only
                // after BulkInsertForRebuild has consumed them.
                foreach (ClientSourceFile clientSourceFile in clientSourceFiles)
                {
                    ClientSourceFilePool.Free(clientSourceFile);
                }

                if (ThreadCanceller.IsCancellationPending)
                {
                    return;
                }
            }

            GC.Collect();

            // Up to 20 attempts are made. If all of them fail, the method still returns normally,
            // and DoWork then raises OnRebuildComplete.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    BackupDatabase.MoveRebuiltToRegularLocation();
                }
                catch (Exception e)
                {
                    LANVADEXLogger.Error(LogKey.Archive, "error moving database after rebuild.  trying again.", e);
                    // The wait takes ThreadCanceller, so a cancellation can end the pause between
                    // retries.
                    EngineState.WorkWait(1000, ThreadCanceller);
                    continue;
                }
                // Reached only when the move did not throw, so the first success ends the retries.
                break;
            }
        }

        /// <summary>
        /// Returns null, so the record is dropped, when no drive has a matching VSN, when the file
        /// is missing at its path after any drive-letter swap, when ErasureCount, SourceCount or
        /// SplitCount has no value, or when IsCompressed is null.
        /// </summary>
        private ClientSourceFile ConvertToClientSourceFile(ServerSourceFile2 serverSourceFile,
                                                           List<Drives> driveRecords)
        {
            // find a drive record
            var driveRecord = driveRecords.FirstOrDefault(d => d.VSN == serverSourceFile.DriveVSN);

            // A record whose DriveVSN matches none of the drives found by the drive loop cannot be
            // placed locally.
            if (driveRecord == null)
                return null;

            // it's possible the drive letter has changed since this record was backed up.
            if (driveRecord.Letter.ToLowerInvariant()[0] != serverSourceFile.SourceName.ToLowerInvariant()[0])
            {
                //swap the drive letter
                serverSourceFile.SourceName = string.Concat(driveRecord.Letter[0],
                                                            serverSourceFile.SourceName.TrimStart(
                                                                serverSourceFile.SourceName[0]));
            }

            //Check if the file still exists, just in case..
            if (!IO.File.Exists(serverSourceFile.SourceName))
                return null;

            //old machines didn't have these values
            if (!serverSourceFile.ErasureCount.HasValue || !serverSourceFile.SourceCount.HasValue ||
                !serverSourceFile.SplitCount.HasValue)
                return null;

            // setup new client source file
            ClientSourceFile clientSourceFile = ClientSourceFilePool.Get();

            // The FileInfo is opened on the possibly re-lettered path and is used only to read the
            // FRN.
            IO.FileInfo srcFinfo = new IO.FileInfo(serverSourceFile.SourceName);
            clientSourceFile.FullPath = serverSourceFile.SourceName;
            clientSourceFile.SizeBytes = serverSourceFile.SizeBytes;
            // LastWriteDate and ProcessStateModifiedDate come from the rebuild time, not from the
            // server record.
            clientSourceFile.LastWriteDate = DateTime.Now;

            // set the other properties
            clientSourceFile.FRN = srcFinfo.FRN;
            clientSourceFile.StorageName = serverSourceFile.StorageName;
            // The server's numeric IDs are cast straight to the local enums, so both sides must
            // use the same numbering.
            clientSourceFile.FileState = (FileState)serverSourceFile.FileStateID;
            clientSourceFile.FileStateModifiedDate = serverSourceFile.FileStateModifiedDate;
            clientSourceFile.ProcessState = (ProcessState)serverSourceFile.ProcessStateID;
            clientSourceFile.ProcessStateModifiedDate = DateTime.Now;
            clientSourceFile.ContentHash = serverSourceFile.ContentHash;
            clientSourceFile.ContentHashType = (IO.HashType)serverSourceFile.ContentHashType;
            // The server record holds no per-stage dates, so every stage date takes
            // FileStateModifiedDate.
            clientSourceFile.DateAcquired = clientSourceFile.DateCompressed = clientSourceFile.DateEncrypted =
            clientSourceFile.DateErasured = clientSourceFile.DateMerged = clientSourceFile.DatePackaged =
            clientSourceFile.DateSplit = serverSourceFile.FileStateModifiedDate;

            // Without a rating, the rating becomes -1 and its modified date becomes
            // SqlDateTime.Null; otherwise that date is FileStateModifiedDate.
            clientSourceFile.ReliabilityRating = serverSourceFile.ReliabilityRating ?? -1;
            clientSourceFile.ReliabilityRatingModifiedDate = serverSourceFile.ReliabilityRating.HasValue
                                                                 ? serverSourceFile.FileStateModifiedDate
                                                                 : System.Data.SqlTypes.SqlDateTime.Null;
            clientSourceFile.ErasureCount = (int)serverSourceFile.ErasureCount.Value;
            // Copies whichever value the preceding line chose, so it is SqlDateTime.Null when the
            // record had no rating.
            clientSourceFile.FirstTimeProtectedDate = clientSourceFile.ReliabilityRatingModifiedDate;
            //old machines didn't have these values
            clientSourceFile.SourceCount = (int)serverSourceFile.SourceCount.Value;
            clientSourceFile.SplitCount = (int)serverSourceFile.SplitCount.Value;
            if (serverSourceFile.IsCompressed == null)
                return null;
            // true maps to Lzf and false maps to Uncompressed.
            clientSourceFile.CompressionType = serverSourceFile.IsCompressed.Value
                                                   ? IO.CompressionType.Lzf
                                                   : IO.CompressionType.Uncompressed;

            return clientSourceFile;
        }

        /// <summary>
        /// Opens a new proxy with the machine's own credentials on every call. A null reply from
        /// GetAllSourceFiles is passed on as null, which ends the caller's loop.
        /// </summary>
        private List<ServerSourceFile2> GetNextSourceFiles(Guid startingPoint)
        {
            using (
                MaintenanceProxyWrapper serverProxy = new MaintenanceProxyWrapper(new Credentials(
                                                                                      CurrentConfig.Instance.
                                                                                          MachineStorageName.ToString(),
                                                                                      CurrentConfig.Instance.
                                                                                          MachinePassword)))
            {
                var sourceFiles = serverProxy.GetAllSourceFiles(startingPoint);
                return sourceFiles == null ? null : sourceFiles.ToList();
            }
        }
    }
}
