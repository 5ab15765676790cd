/*
 * Owns the single restore SQLite file in the application data folder and hands out connections to
 * it. Instances come from OpenForWrite, which uses a transaction, or OpenForRead, which does not.
 * Both retry when SQLite reports a bad database, deleting and recreating the file through ResetDB
 * before trying again. All instances share the static _syncRoot passed to the base class, and the
 * constructor refuses to open once a restore cancel is flagged. MyTables lists the four schemas
 * handed to the base class.
 */
using System;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Schema;
using System.Data.SQLite;
using SOLROTIA.IO;
using System.Threading;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Database.Backup;
using System.Collections.Generic;
using System.Globalization;

namespace SOLROTIA.Database.Restore
{
    public class RestoreDatabase : BaseDatabase
    {
        /// <summary>
        /// Shared by every instance and by DeleteDatabase, so opening and deleting the file go
        /// through the same lock.
        /// </summary>
        static object _syncRoot = new object();

        /// <summary>
        /// Returns a list of table definition objects that will be created automatically
        /// </summary>
        public override IEnumerable<SchemaDefinition> MyTables
        {
            get
            {
                // A new array of schema objects is returned on each read.
                return new SchemaDefinition[]
                {
                    new RestoreFilesSchema(),
                    new StoragePeersSchema(),
                    new RestoreRequestsSchema(),
                    new Schema.ChunksSchema()
                };
            }
        }

        protected override bool IsDatabaseRecoverable
        { get { return false; } }

        #region Constructors

        protected RestoreDatabase(bool useTransaction)
            : base(useTransaction, FileInfoPool.Get(GetRestoreDBPath()), _syncRoot, LogKey.RestoreDatabaseError)
        {
            //Abort the open if engine is headed for shutdown
            if (EngineState.Instance.RestoreCancel)
            {
                // Exits the monitor on _syncRoot before throwing CancelException, so the calling
                // thread does not keep holding the shared lock after the open is refused.
                System.Threading.Monitor.Exit(_syncRoot);
                throw new CancelException();
            }

        }

        #endregion



        /// <summary>
        /// Opens the database for thread-safe writing
        /// </summary>
        public static RestoreDatabase OpenForWrite()
        {
            RestoreDatabase db = null;

            // Up to ten attempts. A bad-database error waits one second, resets the file and
            // retries. Any other SQLiteException, and CancelException, goes straight to the
            // caller. If all ten attempts hit bad-database errors, the loop ends with db still
            // null, and null is returned.
            int maxAttempts = 10;
            for (int i = 0; i != maxAttempts; i++)
            {
                try
                {
                    db = new RestoreDatabase(true);
                    break;
                }
                catch (SQLiteException ex)
                {
                    if (SQLiteErrorCodeInterpreter.IsBadDatabase(ex.ResultCode))
                    {
                        EngineState.Sleep(1000);
                        ResetDB();
                    }
                    else
                        throw;
                }
            }
            return db;
        }

        /// <summary>
        /// Opens the database for thread save reading
        /// </summary>
        internal static RestoreDatabase OpenForRead()
        {
            // Same retry rules as OpenForWrite, but opens without a transaction.
            RestoreDatabase db = null;

            int maxAttempts = 10;
            for (int i = 0; i != maxAttempts; i++)
            {
                try
                {
                    db = new RestoreDatabase(false);
                    break;
                }
                catch (SQLiteException ex)
                {
                    if (SQLiteErrorCodeInterpreter.IsBadDatabase(ex.ResultCode))
                    {
                        EngineState.Sleep(1000);
                        ResetDB();
                    }
                    else
                        throw;
                }
            }
            return db;
        }

        #region Database Creation/Deletion

        public static void CreateDatabase()
        {
            LANVADEXLogger.Debug(LogKey.RestoreDatabaseError, string.Format("Creating database {0}", GetRestoreDBPath()));
            try
            {
                // Opens an instance and disposes it at once. Because the connection string sets
                // FailIfMissing to false, SQLite creates the file when it is absent. Any failure
                // is logged and swallowed.
                using (new RestoreDatabase(false))
                { }
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.BackupError, "Failure in CreateDatabase()", e);
            }
        }

        /// <summary>
        /// Deletes the entire restore database.
        /// </summary>
        /// <returns>Was the restore database deleted?</returns>
        public static bool DeleteDatabase()
        {
            // Goes through the base Delete with the shared _syncRoot.
            return Delete(GetRestoreDBPath(), _syncRoot);
        }

        /// <summary>
        /// Determines whether or not the restore database file exists.
        /// </summary>
        /// <returns>True if the restore database file exists, otherwise false.</returns>
        public static bool Exists()
        {
            return File.Exists(GetRestoreDBPath());
        }

        private static DateTime CreationDate()
        {
            SOLROTIA.IO.FileInfo dbFile = new IO.FileInfo(GetRestoreDBPath());
            return dbFile.CreationTime;
        }

        /// <summary>
        /// Gets the restore database path in the application data folder.
        /// </summary>
        /// <returns>Restore database path.</returns>
        private static string GetRestoreDBPath()
        {
            // The literal backslash and file name are appended directly to Globals.AppDataPath.
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, @"\Restore.s3db");
        }

        /// <summary>
        /// Gets the Restore database.  Returns null if unable to get the database.
        /// </summary>
        public static byte[] GetRestoreDBAsBytes()
        {
            try
            {
                string restorePath = RestoreDatabase.GetRestoreDBPath();
                byte[] dbObject = null;
                // FileShare.ReadWrite lets the file be read while other handles still have it open
                // for writing. Any exception is logged, and the method returns null.
                using (System.IO.FileStream fs = new System.IO.FileStream(restorePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    System.IO.BinaryReader reader = new System.IO.BinaryReader(fs);
                    long length = File.GetLength(restorePath);
                    dbObject = reader.ReadBytes((int)length);
                }

                return dbObject;
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreError, "Error Getting Restore DB as Byte[]", ex);
            }

            return null;
        }

        #endregion


        protected override void SetupConnectionString()
        {
            //Create the connection string
            ConnectionStringBuilder = new SQLiteConnectionStringBuilder();
            // DefaultTimeout is in seconds. CacheSize counts pages, so 10000 pages of 4096 bytes
            // is about 41 MB of cache.
            ConnectionStringBuilder.DefaultTimeout = 120;
            ConnectionStringBuilder.Pooling = true;
            ConnectionStringBuilder.PageSize = 4096;//4KB
            ConnectionStringBuilder.CacheSize = 10000;
            // With journaling and synchronous writes off, SQLite keeps no rollback journal and
            // does not wait for flushes to disk. A damaged file is handled by the bad-database
            // path that calls ResetDB.
            ConnectionStringBuilder.JournalMode = SQLiteJournalModeEnum.Off;
            ConnectionStringBuilder.SyncMode = SynchronizationModes.Off;
            ConnectionStringBuilder.DataSource = DatabaseFileInfo.FullName;
            ConnectionStringBuilder.FailIfMissing = false;
        }

        #region Database Access Methods


        public static void ResetDB()
        {
			//Collect Garbage. Not sure if we are still running into locks on the file because
			//garbage is not released in a timely manner.
			GC.Collect();

            // DeleteDatabase is called with no pause, at most 201 times, because tries 0 through
            // 200 pass the check. After 201 failures tries is 202, which selects the error log.
            // The database is recreated either way.
            int maxTries = 200;
            int tries = 0;
            while (tries++ <= maxTries && !DeleteDatabase()) 
            {
            }

            if (tries > maxTries)
                LANVADEXLogger.Error(LogKey.RestoreDatabaseError, "Can't delete database", new Exception("Unable to delete corrupt restore database!"));
            else
                LANVADEXLogger.Warn(LogKey.BackupError, "Deleted corrupt restore database.");

            //Recreate it
            CreateDatabase();
        }
        protected override void ResetDatabase()
        {
            // Sends the base class's reset through the same delete-and-recreate path.
            ResetDB();
        }
        #endregion
    }
}
