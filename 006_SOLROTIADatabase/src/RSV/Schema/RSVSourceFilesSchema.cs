/*
 * Describes RSVSourceFiles, which holds one row per source file GUID. Each row has the split,
 * source and erasure counts that GetFileAnalysis uses to rate decay, plus the file's size and
 * state.
 */
using System.Collections.Generic;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.RSV.Schema
{
    internal class RSVSourceFilesSchema : SchemaDefinition
    {
        #region Properties

        #region ColumnDefinition

        public override string ColumnDefinition
        {
            get
            {
                // StorageName is UNIQUE, so inserting the same file a second time fails.
                // FileStateID defaults to 1 when it is omitted.
                return
 @"Id INTEGER PRIMARY KEY AUTOINCREMENT, StorageName NVARCHAR(36) UNIQUE NOT NULL,
                        SplitCount INTEGER NOT NULL, SourceCount INTEGER NOT NULL, ErasureCount INTEGER NOT NULL,
                       SizeBytes BIGINT NOT NULL, FileStateID INTEGER NOT NULL DEFAULT 1";
            }
        }

        #endregion

        #region TableName

        public override string TableName
        {
            get { return "RSVSourceFiles"; }
        }

        #endregion

        #region Columns

        public override string Columns
        {
            get { return "Id, StorageName, SplitCount, SourceCount, ErasureCount, SizeBytes, FileStateID"; }
        }

        #endregion

        #region CreateIndicesText

        public override IEnumerable<string> CreateIndicesText
        {
            // There are no extra indexes; the UNIQUE constraint on StorageName already gives
            // SQLite an index on that column.
            get { return new string[] { }; }
        }
        #endregion

        #endregion
    }
}
