using System;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.Schema;
using SOLROTIA.Database.Schema;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Restore.Record
{
    /// <summary>
    /// The names RestoreFilesList gives chunk statuses. The Chunks table holds
    /// RestoreFiles.RestoreStatusTypes values, so each name is one of those values.
    /// </summary>
    public enum ChunkRestoreStatus
    {
        ChunkTransferred = (int)RestoreFiles.RestoreStatusTypes.AllDataTransferred,
        ChunkTransferredRestored = (int)RestoreFiles.RestoreStatusTypes.Restored,
        ChunkTransferredDone = (int)RestoreFiles.RestoreStatusTypes.RestoredDone,
        ChunkTransferredRestoringDone = (int)RestoreFiles.RestoreStatusTypes.ErrorRestoring
    }

    /// <summary>
    /// Record for one row of the Chunks table: one chunk of a restore file, with the frags received
    /// for it, its failed decodes and its status. ParentFile is the file's RestoreFiles row, read
    /// in the same query.
    /// </summary>
    public class ChunkRecord : BaseRecord
    {
        #region Record Properties

        public RestoreFiles ParentFile { get; set; }
        public int ChunkID { get; set; }
        public int FailedDecodeCount { get; set; }
        public int ReceivedFrags { get; set; }
        public RestoreFiles.RestoreStatusTypes RestoreStatus { get; set; }
        public DateTime StatusModifiedDate { get; set; }

        #endregion

        public ChunkRecord()
            : base(new ChunksSchema(), LogKey.RestoreDatabaseError)
        {
            ResetObject();
        }

        /// <summary>
        /// Takes a row holding the RestoreFiles columns and the Chunks columns, as the joined
        /// queries of ChunkList and Select give.
        /// </summary>
        public ChunkRecord(DataRow dr)
            : this()
        {
            MapData(dr);
        }

        /// <summary>
        /// Returns null when the file has no such chunk.
        /// </summary>
        public static ChunkRecord Select(ChunkDescription chunk)
        {
            string sql = string.Format("SELECT {0}, {1} FROM RestoreFiles rf INNER JOIN Chunks c ON rf.Id = c.RestoreFileID WHERE rf.StorageName = $StorageName AND c.ChunkID = $ChunkID",
                new RestoreFilesSchema().Columns, new ChunksSchema().Columns);
            SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
            cmd.Parameters.Add(GetSqlParam(DbType.String, "$StorageName", chunk.SourceFileGUID.ToString()));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$ChunkID", chunk.ChunkID));
            DataRow dr = RestoreDBHelper.ExecuteRowQuery(cmd);
            SQLiteCommandPool.Free(cmd);
            return dr == null ? null : new ChunkRecord(dr);
        }

        /// <summary>
        /// Adds the file's chunks, 0 to SplitCount - 1, on the caller's write connection. Each
        /// starts with the file's status, so the chunks of a file that already exists count as
        /// already existing.
        /// </summary>
        public static void InsertChunks(RestoreFiles file, RestoreDatabase db)
        {
            ChunksSchema schema = new ChunksSchema();
            SQLiteCommand cmd = SQLiteCommandPool.Get(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", schema.TableName, schema.ColumnsNoID, schema.Params));
            SQLiteParameter chunkID = GetSqlParam(DbType.Int32, "$ChunkID", 0);
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$RestoreFileID", file.Id));
            cmd.Parameters.Add(chunkID);
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$FailedDecodeCount", 0));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$ReceivedFrags", 0));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$ChunkRestoreStatus", (int)file.RestoreStatus));
            cmd.Parameters.Add(GetSqlParam(DbType.DateTime, "$StatusModifiedDate", DateTime.Now));
            for (int i = 0; i < file.SplitCount; i++)
            {
                chunkID.Value = i;
                db.ExecuteNonQuery(cmd);
            }
            SQLiteCommandPool.Free(cmd);
        }

        public override bool Update()
        {
            using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
            {
                return UpdateHelper(db);
            }
        }

        /// <summary>
        /// Writes the chunk's counts and status on the caller's write connection, so that a batch
        /// of chunks can share one.
        /// </summary>
        public bool UpdateHelper(RestoreDatabase db)
        {
            SQLiteCommand cmd = SQLiteCommandPool.Get("UPDATE Chunks SET FailedDecodeCount = $FailedDecodeCount, ReceivedFrags = $ReceivedFrags, ChunkRestoreStatus = $ChunkRestoreStatus, StatusModifiedDate = $StatusModifiedDate WHERE ChunkRecordID = $ChunkRecordID");
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$FailedDecodeCount", FailedDecodeCount));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$ReceivedFrags", ReceivedFrags));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$ChunkRestoreStatus", (int)RestoreStatus));
            cmd.Parameters.Add(GetSqlParam(DbType.DateTime, "$StatusModifiedDate", StatusModifiedDate));
            cmd.Parameters.Add(GetSqlParam(DbType.Int32, "$ChunkRecordID", Id));
            bool result = db.ExecuteNonQuery(cmd) > 0;
            SQLiteCommandPool.Free(cmd);
            return result;
        }

        /// <summary>
        /// Id is the chunk's ChunkRecordID; the row's Id column is the parent file's.
        /// </summary>
        public override void MapData(DataRow dr)
        {
            if (dr != null)
            {
                Id = Convert.ToInt32(dr["ChunkRecordID"]);
                ParentFile = new RestoreFiles(dr);
                ChunkID = Convert.ToInt32(dr["ChunkID"]);
                FailedDecodeCount = Convert.ToInt32(dr["FailedDecodeCount"]);
                ReceivedFrags = Convert.ToInt32(dr["ReceivedFrags"]);
                RestoreStatus = (RestoreFiles.RestoreStatusTypes)Convert.ToInt32(dr["ChunkRestoreStatus"]);
                StatusModifiedDate = Convert.ToDateTime(dr["StatusModifiedDate"]);
            }
        }

        public override void ResetObject()
        {
            base.ResetObject();
            ParentFile = null;
            ChunkID = 0;
            FailedDecodeCount = 0;
            ReceivedFrags = 0;
            RestoreStatus = RestoreFiles.RestoreStatusTypes.NotRestored;
            StatusModifiedDate = DateTime.Now;
        }
    }
}
