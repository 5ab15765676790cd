/*
 * Manages the lineage SQLite file, which holds the directories and protected-file lineage tables.
 * Write mode opens with a transaction; read and maintenance modes open without one. Other queries
 * can attach the file under the alias LineageDB, and a single static lock guards all instances and
 * deletion. Because the file is marked non-recoverable, a reset simply deletes it and creates it
 * again empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLROTIA.Database.Schema;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Database
{
    public class LineageDatabase : BaseDatabase
    {
        #region Table Creation And Implementation.
        /// <summary>
        /// Tables that are created in this database
        /// </summary>
        override public IEnumerable<SchemaDefinition> MyTables
        {
            get
            {
                return new SchemaDefinition[]{
                    new DirectoriesSchema(),
                    new ProtectedFileLineageSchema()
                };
            }
        }

        protected override bool IsDatabaseRecoverable
        {
            // Marks the file as not recoverable; ResetDatabase throws the contents away.
            get { return false; }
        }
        #endregion

        #region Static Instantiation
        /// <summary>
        /// Shared by every lineage connection, by DeleteDatabase and by attachers via GetJoinData.
        /// </summary>
        private static object lineageSyncRoot = new object();

        protected LineageDatabase(bool useTransaction)
            : base(useTransaction, FileInfoPool.Get(GetLineageDBPath()), lineageSyncRoot, LogKey.DBConnection)
        {
        }

        public static DatabaseJoinData GetJoinData()
        {
            return new DatabaseJoinData()
            {
                BlockingLock = lineageSyncRoot,
                DatabasePath = LineageDatabase.GetLineageDBPath(),
                JoinName = "LineageDB"
            };
        }

        public static string GetLineageDBPath()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, "\\Lineage.s3db");
        }

        public static void CreateDatabase()
        {
            LANVADEXLogger.Debug(LogKey.DBConnection, string.Format("Creating database {0}", GetLineageDBPath()));

            try
            {
                // Creation consists of opening and disposing a connection; a failure is logged,
                // not thrown.
                using (new LineageDatabase(false))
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
            return BaseDatabase.Delete(LineageDatabase.GetLineageDBPath(), lineageSyncRoot);
        }

        public static bool Exists()
        {
            return SOLROTIA.IO.File.Exists(GetLineageDBPath());
        }

        public static LineageDatabase OpenForWrite()
        {
            return new LineageDatabase(true);
        }

        public static LineageDatabase OpenForRead()
        {
            return new LineageDatabase(false);
        }

        /// <summary>
        /// Opens the file the same way as OpenForRead, without a transaction.
        /// </summary>
        public static LineageDatabase OpenForMaintenance()
        {
            return new LineageDatabase(false);
        }
        #endregion

        protected override void ResetDatabase()
        {
            // Deletes first so that CreateDatabase builds a fresh empty file; all lineage rows are
            // lost.
            DeleteDatabase();
            CreateDatabase();
        }
    }
}
