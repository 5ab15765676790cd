/*
 * Fills the local restore database from the control server before a restore and signals the
 * outcome through WorkComplete. It fetches the storage target table first and the restore file
 * list second, skipping either one when RestoreNotes marks it as done, and then stores the total
 * restore size. The file list arrives in pages, and each page goes to a thread-pool batch that
 * converts and inserts it. The fetching thread counts the outstanding batches and waits for all of
 * them before it decides the outcome. Errors end in Run, which deletes and rebuilds the database
 * for damaged SQLite files and otherwise reports Failed.
 */
using System;
using System.Data.SQLite;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.Database;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Restore.List;
using Convert = System.Convert;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Restore.EngineEvents;
using SOLROTIA.Restore.Notes;

namespace SOLROTIA.Restore
{
    internal class InitializeDBThread : RestoreThreadBase
    {
        /// <summary>
        /// Count of queued SaveToDatabase batches not yet finished; GetStoredFiles waits for it to
        /// reach zero before returning.
        /// </summary>
        private int _sourceFileInsertThreads;
        // Set by a SaveToDatabase batch that failed; GetStoredFiles rethrows it once all batches end.
        private Exception _sourceFileInsertError;
        // Event
        public event EventHandler<DatabaseInitEventArgs> WorkComplete;
        /// <summary>
        /// When true, every fetched file is marked NotStarted instead of being checked against the
        /// disk; see SaveToDatabase.
        /// </summary>
        public bool PartialRestore;

        protected override string ThreadName
        {
            get { return "Init DB Thread"; }
        }

        protected override bool IsInfinite
        {
            get
            {
                return false;
            }
        }

        // Implementation
        protected override void Run()
        {
            try
            {
                InitTheDatabase();
            }
            catch (SQLiteException e)
            {
                // Only corruption, not-a-database and I/O errors lead to deleting the file and
                // starting again; other SQLite errors are reported as Failed.
                if (e.ResultCode == SQLiteErrorCode.Corrupt || e.ResultCode == SQLiteErrorCode.NotADb || e.ResultCode == SQLiteErrorCode.IoErr)
                {
                    LANVADEXLogger.Error(LogKey.RestoreEngineError, "Malformed database.  Attempting to delete and start again.", e);

                    // Delete and rebuild is tried once; if that fails too, it is reported as
                    // Failed and not retried again.
                    try
                    {
                        RestoreDatabase.DeleteDatabase();
                        InitTheDatabase();
                    }
                    catch(Exception ex)
                    {
                        LANVADEXLogger.Error(LogKey.RestoreEngineError, "Unable to delete malformed restore database.", ex);
                        WorkComplete(this, new DatabaseInitEventArgs(DatabaseInitEventArgs.State.Failed));
                    }
                }
                else
                {
                    LANVADEXLogger.Error(LogKey.RestoreEngineError, "Error Initalizing DB for restore", e);
                    WorkComplete(this, new DatabaseInitEventArgs(DatabaseInitEventArgs.State.Failed));
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreEngineError, "Error Initalizing DB for restore", ex);
                WorkComplete(this, new DatabaseInitEventArgs(DatabaseInitEventArgs.State.Failed));
            }
        }

        /// <summary>
        /// Skipping a table that RestoreNotes already marks as initialised means a rerun after
        /// ShouldRetry fetches only what is still missing.
        /// </summary>
        private void InitTheDatabase()
        {
            if (!RestoreNotes.Instance.IsStorageTargetsTableInitialized)
            {
                InitStoragePeers();
            }
            else
            {
                LANVADEXLogger.Debug(LogKey.RestoreEngine, "StorageTargets already downloaded.");
            }

            if (!RestoreNotes.Instance.IsRestoreFilesTableInitialized)
            {
                InitRestoreFiles(this.PartialRestore);
            }
            else
            {
                LANVADEXLogger.Debug(LogKey.RestoreEngine, "Restore Files already downloaded.");
            }

            // Summed over whatever RestoreFilesList holds, including rows kept from an earlier run
            // when the file table was already initialised.
            RestoreNotes.Instance.TotalRestoreSize = RestoreFilesList.GetTotalBytes();

            WorkComplete(this, new DatabaseInitEventArgs(DatabaseInitEventArgs.State.Success));
        }

        private void InitRestoreFiles(bool partialRestore)
        {
            // Both tables are emptied first, so a retry after ShouldRetry starts clean instead of
            // adding the same pages as duplicate rows.
            RestoreFilesList.DeleteAllRows();
            ChunkList.DeleteAllRows();

            // A false result leaves the initialised flag unset, so the next attempt fetches the
            // whole list again.
            if (GetStoredFiles(RestoreNotes.Instance.MachineStorageName, partialRestore))
                {
                // Storage targets are pruned only when the restore is of this machine's own
                // storage name.
                if (RestoreNotes.Instance.MachineStorageName == Config.CurrentConfig.Instance.MachineStorageName)
                {
                    RestoreHelper.RemoveUnneededStorageTargets(null);
                }

                RestoreNotes.Instance.IsRestoreFilesTableInitialized = true;
            }
            else
            {
                //Control Server is busy and did not give me a list of storagetargets.  Tell UI to Retry
                WorkComplete(this, new DatabaseInitEventArgs(DatabaseInitEventArgs.State.ShouldRetry));
            }

            return;

        }

        private void InitStoragePeers()
        {
            StoragePeersList.DeleteAllRows();
            if (GetAllStorageTargets(RestoreNotes.Instance.MachineStorageName.ToString()))
            {

                RestoreNotes.Instance.IsStorageTargetsTableInitialized = true;
            }
            else
            {
                WorkComplete(this, new DatabaseInitEventArgs(DatabaseInitEventArgs.State.Success));
            }
        }

        /// <summary>
        /// Returns true after storing the targets. A failed server call throws
        /// InvalidOperationException instead, and Run reports that as Failed.
        /// </summary>
        public static bool GetAllStorageTargets(string storageName)
        {
            var storageTargets = new System.Collections.Generic.List<StorageTarget2>();
            // The credentials always come from this machine's config, even when storageName
            // belongs to another machine.
            using (var client = new RestoreProxyWrapper(new Common.Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword)))
            {
                storageTargets = client.GetAllStorageTargets2(storageName);
                if (!client.Success)
                    throw new InvalidOperationException("Unable to get the storage targets");
            }
            PersistStorageTargets(storageTargets);
            return true;
        }

        /// <summary>
        /// Returns false when a page request failed and true when paging ended on a null or empty
        /// page. A batch that failed is rethrown after all batches have finished.
        /// </summary>
        private bool GetStoredFiles(Guid storageName, bool partialRestore)
        {
            var storedFiles = new System.Collections.Generic.List<ServerSourceFile2>();

            // Each request after the first continues from the StorageName of the last record of
            // the previous page.
            Guid startGUID = new Guid();
            bool gotAllPages = true;
            // Cleared so that an error from an earlier call cannot fail this one.
            _sourceFileInsertError = null;
            using (var client = new RestoreProxyWrapper(new Common.Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword)))
            {
                while (true) 
                {
                    LANVADEXLogger.Debug(LogKey.RestoreEngineError, "Getting source files.  Start GUID: " + startGUID);
                    storedFiles = client.GetStoredFiles(storageName, RestoreNotes.Instance.RestoreRequestID, startGUID);
                    // Leaving through the wait below lets batches already queued finish before
                    // false is returned and a retry deletes the rows.
                    if (!client.Success)
                    {
                        gotAllPages = false;
                        break;
                    }

                    if (storedFiles == null || storedFiles.Count == 0)
                        break;

                    // Add them to the database
                    var storedFilesArray = storedFiles.ToArray();
                    // Counted here rather than inside SaveToDatabase, so a batch still waiting for
                    // a pool thread already keeps the wait below from ending.
                    System.Threading.Interlocked.Increment(ref _sourceFileInsertThreads);
                    // The state is the object array that SaveToDatabase unpacks: the page array
                    // first, then the partial flag.
                    ThreadPoolWrapper.QueueWithCatch(SaveToDatabase, new object[] {storedFilesArray,partialRestore});
                    // Example: a page whose records end with StorageName C makes the next request
                    // start from C.
                    startGUID = storedFilesArray[storedFilesArray.Length - 1].StorageName;
                }
            }

            // Polls every 200 ms until each queued batch has decremented the counter, whether it
            // succeeded or failed.
            while (_sourceFileInsertThreads != 0)
                System.Threading.Thread.Sleep(200);

            // A failed batch is rethrown here, so Run reports it as it would an insert made on this thread.
            if (_sourceFileInsertError != null)
                throw _sourceFileInsertError;

            return gotAllPages;

        }

        private static bool ExistsOnDisk(string fullPath)
        {
            return File.Exists(fullPath);
        }

        private static void PersistStorageTargets(System.Collections.Generic.List<StorageTarget2> storageTargets)
        {
            foreach (StorageTarget2 t in storageTargets)
            {
                new StoragePeers
                    {
                        StorageName = t.StorageName
                    }.Insert();
            }
        }

        /// <summary>
        /// Converts one page of server records into RestoreFiles rows on a pool thread and inserts
        /// them with a single AddRange call.
        /// </summary>
        private void SaveToDatabase(object state)
        {
            try
            {
                var sourceFiles = new System.Collections.Generic.List<RestoreFiles>();

                var serverSourceFiles = (ServerSourceFile2[])((object[])state)[0];
                var partialRestore = (Boolean)((object[])state)[1];

                RestoreFiles sourceFile = null;
                for (int i = 0; i < serverSourceFiles.Length; i++)
                {
                    sourceFile = new RestoreFiles();
                    sourceFile.SizeBytes = serverSourceFiles[i].SizeBytes;
                    // Convert.ToUInt16 throws for counts that do not fit in 0–65535, which fails
                    // the whole batch before any of its rows are inserted.
                    sourceFile.ErasureCount = Convert.ToUInt16(serverSourceFiles[i].ErasureCount);


                    // On a full restore, a path already on disk is ExistingFile and any other path
                    // is NoStatus. On a partial restore, every file is NotStarted and the disk is
                    // not checked.
                    if ((partialRestore == false) && (ExistsOnDisk(serverSourceFiles[i].SourceName)))
                        sourceFile.RestoreStatus = RestoreFiles.RestoreStatusTypes.ExistingFile;
                    else if (partialRestore == true)
                    {
                        sourceFile.RestoreStatus = RestoreFiles.RestoreStatusTypes.NotStarted;
                    }
                    else
                        sourceFile.RestoreStatus = RestoreFiles.RestoreStatusTypes.NoStatus;


                    sourceFile.SourceCount = Convert.ToUInt16(serverSourceFiles[i].SourceCount);
                    sourceFile.SourceHash = serverSourceFiles[i].ContentHash;
                    sourceFile.SourceHashType = (HashType)serverSourceFiles[i].ContentHashType;
                    sourceFile.SourcePath = serverSourceFiles[i].SourceName;
                    sourceFile.SplitCount = Convert.ToUInt16(serverSourceFiles[i].SplitCount);
                    sourceFile.StorageName = serverSourceFiles[i].StorageName;
                    sourceFile.ReplacementInstructions = RestoreFiles.ReplacementInstructionTypes.No;
                    sourceFile.FileStateID = (Int32)serverSourceFiles[i].FileStateID;
                    sourceFiles.Add(sourceFile);
                    
                }


                RestoreFilesList.AddRange(sourceFiles.ToArray());
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreEngineError, "Error initalizing source files for restore", ex);
                // If several batches fail, GetStoredFiles rethrows whichever error was written
                // here last.
                _sourceFileInsertError = ex;
                throw ex;
            }
            finally
            {
                // Runs on success and on failure, so a failed batch still lets the wait in
                // GetStoredFiles end.
                System.Threading.Interlocked.Decrement(ref _sourceFileInsertThreads);
            }
        }
    }
}
