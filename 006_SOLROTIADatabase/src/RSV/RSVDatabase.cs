/*
 * Keeps the RSV.s3db file, which records source files with their split, source and erasure counts,
 * the storage machines to be asked about them, and the frags each machine reports holding. Every
 * operation is a static method that opens a private RSVDatabase, runs its statements and disposes
 * of it; writes use a transaction. All instances share one static lock object. A machine moves to
 * sent through SetRSVRequestSent and to responded through SetPeerResponded, and the list and
 * progress queries read those two flags.
 */
using System;
using Convert = System.Convert;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using SOLROTIA.Database.Frags.Status;
using SOLROTIA.Database.RSV.Schema;
using SOLROTIA.Database.Schema;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Database.RSV
{
    public class RSVDatabase : BaseDatabase
    {
        #region Fields

        #region RSVSyncRoot
        /// <summary>
        /// Passed to the base by every instance, so all RSVDatabase opens share one lock object.
        /// </summary>
        static readonly object RSVSyncRoot = new object();
        #endregion
        #endregion

        #region SetupConnectionString()

        protected override void SetupConnectionString()
        {
            ConnectionStringBuilder = new SQLiteConnectionStringBuilder();

            // Waits up to 120 seconds for a busy database before a command fails. Pooling keeps
            // connections open between the many short-lived instances.
            ConnectionStringBuilder.DefaultTimeout = 120;
            ConnectionStringBuilder.Pooling = true;
            ConnectionStringBuilder.PageSize = 4096;
            // CacheSize counts pages, so 10000 pages of 4096 bytes allow roughly 41 MB of cache.
            ConnectionStringBuilder.CacheSize = 10000;
            // Persist mode keeps the journal file between transactions instead of deleting it.
            // SyncMode Off skips flushing to disk, which makes writes faster but less durable if
            // power is lost.
            ConnectionStringBuilder.JournalMode = SQLiteJournalModeEnum.Persist;
            ConnectionStringBuilder.SyncMode = SynchronizationModes.Off;
            ConnectionStringBuilder.DataSource = DatabaseFileInfo.FullName; // need full name
            // FailIfMissing false lets an open create the file when it is absent, which
            // ResetDatabase depends on after it deletes the file.
            ConnectionStringBuilder.FailIfMissing = false;
        }

        #endregion

        #region MyTables

        public override IEnumerable<SchemaDefinition> MyTables
        {
            get
            {
                yield return new RSVSourceFilesSchema();
                yield return new RSVFragsSchema();
                yield return new RSVStorageMachinesSchema();
            }
        }

        #endregion

        #region IsDatabaseRecoverable

        protected override bool IsDatabaseRecoverable
        {
            get { return false; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor is private, so callers reach the file only through the static methods;
        /// they pass true for writes.
        /// </summary>
        private RSVDatabase(bool useTransaction)
            : base(useTransaction, new FileInfo(GetRSVDBPath()), RSVSyncRoot, LogKey.RSVDatabase)
        {
        }

        #endregion

        #region Methods

        #region GetRSVDBPath()

        /// <summary>
        /// As with the promotion path, the literal brings the backslash, so AppDataPath should not
        /// end with one.
        /// </summary>
        public static string GetRSVDBPath()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}",Globals.AppDataPath,
                "\\RSV.s3db");
        }

        #endregion

        #region DeleteDatabase()

        public static void DeleteDatabase()
        {
            Delete(GetRSVDBPath(), null);
        }

        #endregion

        #region ResetDatabase()

        /// <summary>
        /// Deletes the damaged file; the next open creates the database again.
        /// </summary>
        protected override void ResetDatabase()
        {
            DeleteDatabase();
        }

        #endregion

        #region AllStoragePeersResponded()

        /// <summary>
        /// Counts the peers still marked Responded = 0. With no peers registered the count is 0, so
        /// the method returns true.
        /// </summary>
        public static bool AllStoragePeersResponded()
        {
            const string SQL = "SELECT COUNT(*) from RSVStorageMachines where Responded = 0";

            using (RSVDatabase db = new RSVDatabase(false))
            {
                return db.ExecuteScalar(SQL) == 0;
            }
        }

        #endregion

        #region AddRSVStorageMachines

        /// <summary>
        /// Reuses one command for every GUID and changes only the parameter value, all inside a
        /// single transactional open. Each GUID is stored in its 36-character hyphenated form.
        /// StorageName is UNIQUE, so a GUID already in the table makes its insert raise a
        /// constraint error.
        /// </summary>
        public static void AddRSVStorageMachines(IEnumerable<Guid> machines)
        {
            const string SQL = "INSERT INTO RSVStorageMachines (StorageName) VALUES($StorageName)";
            SQLiteCommand cmd = SQLiteCommandPool.Get(SQL);
            cmd.Parameters.Add(SQLiteParameterPool.Get("$StorageName", DbType.String));
            using (RSVDatabase db = new RSVDatabase(true))
            {
                foreach (Guid g in machines)
                {
                    cmd.Parameters[0].Value = g.ToString();
                    db.ExecuteNonQuery(cmd);
                }
            }
        }

        #endregion

        #region AddRSVFiles

        public static void AddRSVFiles(IEnumerable<RSVFile> files)
        {
            // paramNames and paramTypes are index-aligned, and the loop below sets Parameters[0]
            // to Parameters[5] in the same order, so all three must change together.
            var paramNames = new[]
                                   {
                                       "$StorageName",
                                       "$SplitCount",
                                       "$SourceCount",
                                       "$ErasureCount",
                                       "$SizeBytes",
                                       "$FileStateID"
                                   };

            var paramTypes = new[]
                                 {
                                     DbType.String,
                                     DbType.Int32,
                                     DbType.Int32,
                                     DbType.Int32,
                                     DbType.Int64,
                                     DbType.Int32
                                 };

            const string SQL = @"
INSERT INTO RSVSourceFiles
(
    StorageName, SplitCount, SourceCount, ErasureCount, SizeBytes,FileStateID
) 
VALUES 
($StorageName, $SplitCount, $SourceCount, $ErasureCount, $SizeBytes, $FileStateID) ";
            
            using (RSVDatabase db = new RSVDatabase(true))
            {
                SQLiteCommand cmd = SQLiteCommandPool.Get(SQL);

                for (int i = 0; i < paramNames.Length; i++)
                {
                    cmd.Parameters.Add(SQLiteParameterPool.Get(paramNames[i], paramTypes[i]));
                }

                foreach (RSVFile file in files)
                {
                    cmd.Parameters[0].Value = file.StorageName;
                    cmd.Parameters[1].Value = file.SplitCount;
                    cmd.Parameters[2].Value = file.SourceCount;
                    cmd.Parameters[3].Value = file.ErasureCount;
                    cmd.Parameters[4].Value = file.SizeBytes;
                    cmd.Parameters[5].Value = file.FileStateID;

                    // Every file is inserted within one transactional open. FileStateID is always
                    // bound, so the schema's default of 1 is not used here.
                    db.ExecuteInsert(cmd);
                }

                SQLiteCommandPool.Free(cmd);
            }
        }

        #endregion

        #region UpdateRemoteStoredFrags
        public static void UpdateRemoteStoredFrags(Guid storagemachine, FragDescriptionList2 fragDescriptionList)
        {
            // The SELECT looks up the machine's ID from its GUID, so frags for a machine not yet
            // in RSVStorageMachines insert nothing. OR IGNORE, together with the unique index on
            // Name, ChunkID, FragID and MachineID, lets a repeated report of the same frag pass
            // without error.
            string sql = string.Format(
                "INSERT OR IGNORE INTO RSVFrags " +
                " (Name, ChunkID, FragID, MachineID) " +
                "SELECT $Name, $ChunkID, $FragID, ID FROM RSVStorageMachines WHERE StorageName = '{0}'",
                storagemachine.ToString());

            SQLiteCommand cmd = SQLiteCommandPool.Get(sql);

            SQLiteParameter param1 = SQLiteParameterPool.Get("$Name", DbType.String);
            SQLiteParameter param2 = SQLiteParameterPool.Get("$ChunkID", DbType.Int32);
            SQLiteParameter param3 = SQLiteParameterPool.Get("$FragID", DbType.Int32);

            cmd.Parameters.Add(param1);
            cmd.Parameters.Add(param2);
            cmd.Parameters.Add(param3);

            try
            {
                using (RSVDatabase db = new RSVDatabase(true))
                {
                    foreach (FragDescription fd in fragDescriptionList)
                    {
                        // Name holds the source file's GUID as text, which GetFileAnalysis joins
                        // to RSVSourceFiles.StorageName.
                        cmd.Parameters["$Name"].Value = fd.SourceFileGUID.ToString();
                        cmd.Parameters["$ChunkID"].Value = fd.ChunkID;
                        cmd.Parameters["$FragID"].Value = fd.FragID;
                        db.ExecuteNonQuery(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and not rethrown, including one partway through the list;
                // the finally block returns the command to its pool either way.
                LANVADEXLogger.Error(LogKey.RSVDatabase, "UpdateRemoteStoredFrags error.", ex);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }
        }
        #endregion

        #region SetPeerResponded()
        public static void SetPeerResponded(Guid machineName)
        {
            // Sets Responded = 1 and always writes HashesMatch as 0. A GUID that is not in the
            // table updates no row.
            var sql = string.Format(
                "UPDATE RSVStorageMachines SET Responded = 1, HashesMatch = {0} WHERE StorageName = '{1}'",
                0,
                machineName.ToString());

            using (RSVDatabase db = new RSVDatabase(true))
            {   
                db.ExecuteNonQuery(sql);
            }
        }
        #endregion

        #region SetRSVRequestSent()
        /// <summary>
        /// Records that a request was sent to the machine. Together with Responded, this flag
        /// separates peers that were never asked from peers that were asked and have not answered.
        /// </summary>
        public static void SetRSVRequestSent(Guid storagemachine)
        {
            var sql = string.Format(
                "UPDATE RSVStorageMachines SET SentRequest = 1 WHERE StorageName = '{0}'",
                storagemachine.ToString());
            using (RSVDatabase db = new RSVDatabase(true))
            {
                db.ExecuteNonQuery(sql);
            }
        }
        #endregion
        #region GetNotStartedList()
        /// <summary>
        /// Selects peers with neither flag set. The rows are read after the database is disposed,
        /// which works because the DataTable holds them in memory.
        /// </summary>
        public static List<Guid> GetNotStartedList()
        {
            const string SQL =
                "SELECT StorageName FROM RSVStorageMachines  WHERE SentRequest = 0 AND Responded = 0";

            DataTable result = null;

            var list = new List<Guid>();
            using (RSVDatabase db = new RSVDatabase(true))
            {
                result = db.ExecuteQuery(SQL);
            }

            foreach (DataRow row in result.Rows)
            {
                // new Guid throws FormatException if a stored StorageName is not a GUID string.
                list.Add(new Guid(row[0].ToString()));
            }

            return list;
        }
        #endregion

        #region GetInterruptedList()
        /// <summary>
        /// Selects peers that were sent a request and have not responded yet.
        /// </summary>
        public static List<Guid> GetInterruptedList()
        {
            const string SQL =
                "SELECT StorageName FROM RSVStorageMachines  WHERE SentRequest = 1 AND Responded = 0";

            DataTable result = null;

            var list = new List<Guid>();
            using (RSVDatabase db = new RSVDatabase(true))
            {
                result = db.ExecuteQuery(SQL);
            }

            foreach (DataRow row in result.Rows)
            {
                list.Add(new Guid(row[0].ToString()));
            }

            return list;
        }
        #endregion

        #region GetFileAnalysis()
        public static ClientFileDecayStatusData GetFileAnalysis()
        {
            // Grades each source file by its worst chunk. A chunk's rating is (frags present −
            // SourceCount) × 100 / ErasureCount, in integer division. For example, 14 frags with
            // SourceCount 10 and ErasureCount 6 give 400/6 = 66. A file with fewer distinct chunks
            // than SplitCount gets −1 and counts as decayed. Because of the LEFT JOIN, a file with
            // no frags lands in a group of its own with a null ChunkID, and its COUNT of 0 is below
            // SplitCount. The outer COALESCE turns the empty-table sums into 0. ErasureCount 0
            // gives NULL under SQLite division, which also counts as decayed.
            const string SQL = @"
SELECT 
	COALESCE(SUM(Decayed), 0)			AS DecayedCount,
	COALESCE(SUM(Rating0to33), 0)		AS Rating0to33Count,
	COALESCE(SUM(Rating34to67), 0)		AS Rating34to67Count,
	COALESCE(SUM(Rating68to100), 0)		AS Rating68to100Count	
FROM
(
	SELECT  
	CASE WHEN DecayRating IS NULL OR DecayRating < 0 THEN 1 ELSE 0 END AS Decayed,
	CASE WHEN DecayRating >= 0 AND DecayRating < 34 THEN 1 ELSE 0 END AS Rating0to33,
	CASE WHEN DecayRating >= 34 AND DecayRating < 67 THEN 1 ELSE 0 END AS Rating34to67,
	CASE WHEN DecayRating >= 67	THEN 1 ELSE 0 END AS Rating68to100
    FROM
    (
        SELECT StorageName,
        CASE WHEN COUNT(CHUNKID) < SplitCount THEN -1 ELSE MIN(ChunkDecayRating) END AS DecayRating
        FROM 
        (
            SELECT     
            StorageName, 
            ((Count(f.FragID) - SourceCount) * 100) / ErasureCount AS ChunkDecayRating,
            f.ChunkID AS ChunkID, 
            SplitCount AS SplitCount   
            FROM RSVSourceFiles
            LEFT OUTER JOIN RSVFrags f ON f.Name = RSVSourceFiles.StorageName
            GROUP BY RSVSourceFiles.StorageName, f.ChunkID 
        )
        GROUP BY StorageName
    )
)";
            // The outer query aggregates without GROUP BY, so it yields exactly one row. Each file
            // falls into exactly one of the four counts: a NULL or negative rating counts as
            // decayed, and the bands cover 0 to 33, 34 to 66 and 67 upward without overlap. COUNT
            // counts frag rows per machine, so the same frag held by two machines counts twice.
            // With SourceCount 10, ErasureCount 6 and 20 rows the rating is 1000/6 = 166, which
            // still lands in the top band.
            DataRow row;
            using (RSVDatabase db = new RSVDatabase(false))
            {
                row = db.ExecuteRowQuery(SQL);
            }

            // Convert.ToInt32 accepts whatever numeric type the provider boxes the sums as,
            // whereas an (int) unboxing would need an exact Int32.
            return new ClientFileDecayStatusData
            {
                DecayedCount = Convert.ToInt32(row["DecayedCount"]),
                Rating0to33Count = Convert.ToInt32(row["Rating0to33Count"]),
                Rating34to67Count = Convert.ToInt32(row["Rating34to67Count"]),
                Rating68to100Count = Convert.ToInt32(row["Rating68to100Count"])
            };
        }
        #endregion

        #region GetStorageProgress()
        /// <summary>
        /// Runs three counts on one open without a transaction: all peers, peers with both
        /// SentRequest and Responded set, and peers with SentRequest set whatever their Responded
        /// flag. A peer marked Responded without SentRequest counts only toward the total.
        /// </summary>
        public static void GetStoragePeerProgress(out int totalPeers, out int completedPeers, out int contactedPeers)
        {
            const string SQL1 =
                "SELECT COUNT(StorageName) FROM RSVStorageMachines  WHERE SentRequest = 1 AND Responded = 1";
            const string SQL2 =
                "SELECT COUNT(StorageName) FROM RSVStorageMachines";
            const string SQL3 =
                "SELECT COUNT(StorageName) FROM RSVStorageMachines  WHERE SentRequest = 1";


            
            using (RSVDatabase db = new RSVDatabase(false))
            {
                // The long result of each ExecuteScalar call is narrowed to int for its out value.
                totalPeers = (int)db.ExecuteScalar(SQL2);
                completedPeers = (int)db.ExecuteScalar(SQL1);
                contactedPeers = (int)db.ExecuteScalar(SQL3);
            }
        }
        #endregion

        #endregion
    }
}
