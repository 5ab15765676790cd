/*
 * Manages the frags SQLite file, which holds sourced frags, storage machines and frag-cleaning
 * instructions. Static factories open it in write mode (with a transaction) or in read or
 * maintenance mode (without one). A separate path serves a rebuild copy, which can later be moved
 * over the live file. Every instance, the delete helper and the join data share one lock object.
 * Other queries can attach the file under the alias FragDB and use that lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Schema;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Database
{
    public class FragsDatabase : BaseDatabase
    {
        #region Table Creation And Implementation.
        /// <summary>
        /// Tables that are created in this database
        /// </summary>
        override public IEnumerable<SchemaDefinition> MyTables
        {
            get
            {
                // The three schemas for the frags file: sourced frags, storage machines and
                // frag-cleaning instructions.
                return new SchemaDefinition[]{
                    new SourcedFragsSchema(),
                    new StorageMachinesSchema(),
                    new FragCleaningInstructionsSchema()
                };
            }
        }

        protected override bool IsDatabaseRecoverable
        {
            // Marks this file as recoverable, in contrast to the lineage and messaging files.
            get { return true; }
        }
        #endregion

        #region Static Instantiation
        /// <summary>
        /// The one lock shared by all frags connections, by DeleteDatabase and by anyone attaching
        /// through GetJoinData.
        /// </summary>
        private static object fragsSyncRoot = new object();

        protected FragsDatabase(bool useTransaction, OperationCanceller canceller)
            : base(useTransaction, FileInfoPool.Get(GetFragsDBPath()), LogKey.DBConnection, fragsSyncRoot, canceller)
        {
        }

        protected FragsDatabase(bool useTransaction)
            : base(useTransaction, FileInfoPool.Get(GetFragsDBPath()), fragsSyncRoot, LogKey.DBConnection)
        {
        }

        /// <summary>
        /// Opens an explicit path instead of the live file; used for the rebuild copy and by Open.
        /// </summary>
        protected FragsDatabase(bool useTransaction, string path)
            : base(useTransaction, FileInfoPool.Get(path), fragsSyncRoot, LogKey.DBConnection)
        {
        }

        public static FragsDatabase OpenForRebuild()
        {
            return new FragsDatabase(true, GetRebuiltFragsDBPath());
        }

        public static string GetRebuiltFragsDBPath()
        {
            // The live file's path with ".rebuild" appended; RebuildInProgress treats the
            // existence of this file as an unfinished rebuild.
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, "\\Frags.s3db.rebuild");
        }

        public static string GetFragsDBPath()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, "\\Frags.s3db");
        }

        public static DatabaseJoinData GetJoinData()
        {
            // Lets another database attach this file as FragDB, as in queries that reference
            // FragDB.Frags, while taking the same lock.
            return new DatabaseJoinData()
            {
                BlockingLock = fragsSyncRoot,
                DatabasePath = FragsDatabase.GetFragsDBPath(),
                JoinName = "FragDB"
            };
        }

        protected static FragsDatabase Open(string path)
        {
            FragsDatabase retVar = null;

            var numberOfAttemptsAllowed = 10;
            var numberOfAttempts = 0;

            // Makes up to ten attempts: the counter is incremented after each failure, and the
            // loop ends once it reaches 10. If all ten hit a bad-database error, null is returned.
            do
            {
                try
                {
                    retVar = new FragsDatabase(false, path);
                    break;
                }
                catch (System.Data.SQLite.SQLiteException ex)
                {
                    // Only bad-database result codes are retried after a one-second pause; any
                    // other SQLite error is rethrown immediately.
                    if (SQLiteErrorCodeInterpreter.IsBadDatabase(ex.ResultCode))
                    {
                        LANVADEXLogger.Error(LogKey.DBConnection, "Error opening frags database.", ex);
                        //we don't want to be locking the database up by focusing on the recovery too much.
                        EngineState.Sleep(1000);
                    }
                    else
                    {
                        throw;
                    }
                }
            } while (++numberOfAttempts != numberOfAttemptsAllowed);

            return retVar;
        }

        public static void CreateDatabase()
        {
            LANVADEXLogger.Debug(LogKey.DBConnection, string.Format("Creating database {0}", GetFragsDBPath()));

            try
            {
                // Opening and disposing a connection is the whole creation step; any exception is
                // logged rather than thrown.
                using (new FragsDatabase(false))
                {
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.ProgramFailure, "Failure in CreateDatabase()", ex);
            }
        }

        public static bool DeleteDatabase()
        {
            return BaseDatabase.Delete(FragsDatabase.GetFragsDBPath(), fragsSyncRoot);
        }

        public static void MoveRebuiltToRegularLocation()
        {
            // The rebuilt file is moved onto the live path, passing true so an existing live file
            // does not block the move.
            SOLROTIA.IO.File.Move(GetRebuiltFragsDBPath(), GetFragsDBPath(), true);
        }

        public static bool Exists()
        {
            return SOLROTIA.IO.File.Exists(GetFragsDBPath());
        }

        public static FragsDatabase OpenForWrite(OperationCanceller canceller)
        {
            return new FragsDatabase(true, canceller);
        }

        public static FragsDatabase OpenForRead(OperationCanceller canceller)
        {
            return new FragsDatabase(false, canceller);
        }

        public static FragsDatabase OpenForMaintenance(OperationCanceller canceller)
        {
            // Opens the file the same way as OpenForRead: no transaction, with the canceller.
            return new FragsDatabase(false, canceller);
        }
        #endregion

        public void TruncateFragCleaningInstructions()
        {
            // Removes every row of FragCleaningInstructions on this connection, leaving the table
            // in place.
            this.ExecuteNonQuery("DELETE FROM FragCleaningInstructions");
        }

        protected override void ResetDatabase()
        {
            // Resets through BackupDatabaseGroup rather than deleting and recreating only this
            // file, as the lineage and messaging databases do.
            BackupDatabaseGroup.ResetDatabases();
        }

        public static bool RebuildInProgress()
        {
            return SOLROTIA.IO.File.Exists(GetRebuiltFragsDBPath());
        }
    }
}
