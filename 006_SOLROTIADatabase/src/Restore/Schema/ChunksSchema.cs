/*
 * Defines the Chunks table of the restore database: one row per chunk of a restored file. Each row
 * holds counts of failed decodes and received fragments, a status code, and when that status last
 * changed. ChunkRecordID autoincrements, so ColumnsNoID and Params list the remaining columns in
 * the same order for inserts that let SQLite assign the key.
 */
using System.Collections.Generic;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Restore.Schema
{
    public class ChunksSchema : SchemaDefinition
    {
        public override string ColumnDefinition
        {
            get
            {
                return "ChunkRecordID INTEGER PRIMARY KEY AUTOINCREMENT, \r\n" +
                "RestoreFileID INTEGER NOT NULL, \r\n" +
                "ChunkID INTEGER NOT NULL, \r\n" +
                "FailedDecodeCount INTEGER NOT NULL, \r\n" +
                "ReceivedFrags INTEGER NOT NULL,\r\n" +
                "ChunkRestoreStatus INTEGER NOT NULL,\r\n"+
                "StatusModifiedDate DATETIME NOT NULL";
            }
        }

        public override string TableName
        {
            get { return "Chunks"; }
        }

        public override string Columns
        {
            get { return "ChunkRecordID, RestoreFileID, ChunkID, FailedDecodeCount, ReceivedFrags, ChunkRestoreStatus, StatusModifiedDate"; }
        }

        public string ColumnsNoID
        {
            get { return "RestoreFileID, ChunkID, FailedDecodeCount, ReceivedFrags, ChunkRestoreStatus, StatusModifiedDate"; }
        }

        public string Params
        {
            get { return "$RestoreFileID, $ChunkID, $FailedDecodeCount, $ReceivedFrags, $ChunkRestoreStatus, $StatusModifiedDate"; }
        }

        /// <summary>
        /// Each statement uses IF NOT EXISTS, so running them against an existing database changes
        /// nothing.
        /// </summary>
        public override IEnumerable<string> CreateIndicesText
        {
            get
            {
                return new string[]
                {
                    "CREATE INDEX IF NOT EXISTS [IDX_Chunks_ChunkRecordID] ON [Chunks]([ChunkRecordID]  ASC) ",
                    "CREATE INDEX IF NOT EXISTS [IDX_Chunks_RestoreFileID] ON [Chunks]([RestoreFileID]  ASC) ",
                    "CREATE INDEX IF NOT EXISTS [IDX_Chunks_ChunkID] ON [Chunks]([ChunkID]  ASC) ",
                    "CREATE INDEX IF NOT EXISTS [IDX_Chunks_ChunkRestoreStatus] ON [Chunks]([ChunkRestoreStatus]  ASC) "
                };
            }
        }
    }
}
