using System;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Database.Paging;
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Restore.Schema;
using SOLROTIA.Database.Schema;
using HashType = SOLROTIA.IO.HashType;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Record
{
    /// <summary>
    /// Record for one row of the RestoreFiles table: a backed-up file to restore, with its storage
    /// name, how it was split and erasure coded, and how far its restore has come. Rows are written
    /// by RestoreFilesList.AddRange.
    /// </summary>
    public class RestoreFiles : BaseRecord, IDBData
    {
        /// <summary>
        /// The RestoreStatus of a file and the ChunkRestoreStatus of its chunks. The values are
        /// stored and the SQL of RestoreFilesList and ChunkList uses them as numbers: 3 and 4 are
        /// rebuilt, 5 already exists, 6 failed (together the finished set), 8 excluded. Each value
        /// has the name the restore engine uses and the name RestoreFilesList uses (which calls
        /// this enum RestoreFilesRestoreStatus).
        /// </summary>
        public enum RestoreStatusTypes
        {
            /// <summary>Still to restore; a partial restore sets it on the files the user picks.</summary>
            NotRestored = 1,
            NoStatus = NotRestored,
            AllDataTransferred = 2,
            /// <summary>Rebuilt in memory.</summary>
            Restored = 3,
            /// <summary>Rebuilt from its chunks on disk.</summary>
            RestoredDone = 4,
            Completed = RestoredDone,
            /// <summary>Found on disk when the restore started, so not restored.</summary>
            AlreadyExists = 5,
            ExistingFile = AlreadyExists,
            AlreadyRestored = AlreadyExists,
            ErrorRestoring = 6,
            ErrorDuringRestore = ErrorRestoring,
            FailedRebuilding = ErrorRestoring,
            CannotRestore = 7,
            /// <summary>
            /// Every file of a partial restore starts here; the ones still here once the user has
            /// picked are deleted by RestoreFilesList.DeleteExcluded.
            /// </summary>
            Excluded = 8,
            NotStarted = Excluded,
            DeleteFile = Excluded,
            Downtime = 9
        }

        public enum ReplacementInstructionTypes
        {
            No = 0
        }

        #region Record Properties

        public string SourcePath { get; set; }
        public string SourceHash { get; set; }
        public HashType SourceHashType { get; set; }
        public Guid StorageName { get; set; }
        public string AliasName { get; set; }
        public int SplitCount { get; set; }
        public int SourceCount { get; set; }
        public int ErasureCount { get; set; }
        public RestoreStatusTypes RestoreStatus { get; set; }
        public long SizeBytes { get; set; }
        public ReplacementInstructionTypes ReplacementInstructions { get; set; }
        public int FragSizeBytes { get; set; }
        public int FileStateID { get; set; }

        #endregion

        public RestoreFiles()
            : base(new RestoreFilesSchema(), LogKey.RestoreDatabaseError)
        {
            ResetObject();
        }

        public RestoreFiles(DataRow dr)
            : this()
        {
            MapData(dr);
        }

        /// <summary>
        /// Returns null when no file has this storage name.
        /// </summary>
        public static RestoreFiles Select(Guid storageName)
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            SQLiteCommand cmd = SQLiteCommandPool.Get(string.Format("SELECT {0} FROM {1} WHERE StorageName = $StorageName", schema.Columns, schema.TableName));
            cmd.Parameters.Add(GetSqlParam(DbType.String, "$StorageName", storageName.ToString()));
            DataRow dr = RestoreDBHelper.ExecuteRowQuery(cmd);
            SQLiteCommandPool.Free(cmd);
            return dr == null ? null : new RestoreFiles(dr);
        }

        public override bool Update()
        {
            using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
            {
                return Update(db);
            }
        }

        /// <summary>
        /// Writes the two fields the restore changes, RestoreStatus and FragSizeBytes, on the
        /// caller's write connection; the others are as the server sent them.
        /// </summary>
        public bool Update(RestoreDatabase db)
        {
            SQLiteCommand cmd = SQLiteCommandPool.Get("UPDATE RestoreFiles SET RestoreStatus = $RestoreStatus, FragSizeBytes = $FragSizeBytes WHERE Id = $Id");
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$RestoreStatus", (int)RestoreStatus));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$FragSizeBytes", FragSizeBytes));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$Id", Id));
            bool result = db.ExecuteNonQuery(cmd) > 0;
            SQLiteCommandPool.Free(cmd);
            return result;
        }

        /// <summary>
        /// The share of this file's chunks that are rebuilt or already exist, from 0 to 1; 1 means
        /// the file can be rebuilt from its chunks.
        /// </summary>
        public double GetPercentComplete()
        {
            SQLiteCommand cmd = SQLiteCommandPool.Get(new QueryBuilder(new ChunksSchema()).GetRowCount(
                "RestoreFileID = $Id AND ChunkRestoreStatus IN ($Restored, $RestoredDone, $AlreadyExists)"));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$Id", Id));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$Restored", (int)RestoreStatusTypes.Restored));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$RestoredDone", (int)RestoreStatusTypes.RestoredDone));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$AlreadyExists", (int)RestoreStatusTypes.AlreadyExists));
            long done = Convert.ToInt64(RestoreDBHelper.ExecuteRowQuery(cmd)[0]);
            SQLiteCommandPool.Free(cmd);
            return SplitCount > 0 ? (double)done / SplitCount : 0;
        }

        public void InitializeFromDataRow(DataRow dataRow)
        {
            MapData(dataRow);
        }

        public override void MapData(DataRow dr)
        {
            if (dr != null)
            {
                base.MapData(dr);
                SourcePath = Convert.ToString(dr["SourcePath"]);
                SourceHash = Convert.ToString(dr["SourceHash"]);
                SourceHashType = (HashType)Convert.ToInt32(dr["SourceHashTypeId"]);
                StorageName = new Guid(Convert.ToString(dr["StorageName"]));
                AliasName = Convert.ToString(dr["AliasName"]);
                SplitCount = Convert.ToInt32(dr["SplitCount"]);
                SourceCount = Convert.ToInt32(dr["SourceCount"]);
                ErasureCount = Convert.ToInt32(dr["ErasureCount"]);
                RestoreStatus = (RestoreStatusTypes)Convert.ToInt32(dr["RestoreStatus"]);
                SizeBytes = Convert.ToInt64(dr["SizeBytes"]);
                ReplacementInstructions = (ReplacementInstructionTypes)Convert.ToInt32(dr["ReplacementInstructions"]);
                FragSizeBytes = Convert.ToInt32(dr["FragSizeBytes"]);
                FileStateID = Convert.ToInt32(dr["FileStateID"]);
            }
        }

        public override void ResetObject()
        {
            base.ResetObject();
            SourcePath = string.Empty;
            SourceHash = string.Empty;
            SourceHashType = HashType.None;
            StorageName = Guid.Empty;
            AliasName = null;
            SplitCount = 0;
            SourceCount = 0;
            ErasureCount = 0;
            RestoreStatus = RestoreStatusTypes.NotRestored;
            SizeBytes = 0;
            ReplacementInstructions = ReplacementInstructionTypes.No;
            FragSizeBytes = 0;
            // 1 is the schema's default for FileStateID.
            FileStateID = 1;
        }
    }
}
