/*
 * Describes the RestoreFiles table to the base schema type: SQLite-style column definitions, a
 * matching column list for queries, and two index statements. Each row records one file to
 * restore: its source path and hash, its GUID storage name, its split, source and erasure counts,
 * its restore status and its sizes.
 */
using System.Collections.Generic;

namespace SOLROTIA.Database.Schema {
    public class RestoreFilesSchema : SchemaDefinition
    {
        public override string ColumnDefinition {
            get {
                // StorageName is UNIQUE and sized 36, the length of a hyphenated GUID string; when
                // an insert omits them, FragSizeBytes defaults to 0 and FileStateID to 1.
                return "Id INTEGER PRIMARY KEY AUTOINCREMENT, SourcePath NVARCHAR(32000) NOT NULL, SourceHash NVARCHAR(512) NULL, SourceHashTypeId INTEGER NOT NULL, StorageName NVARCHAR(36) UNIQUE NOT NULL, AliasName NVARCHAR(36), SplitCount INTEGER NOT NULL, SourceCount INTEGER NOT NULL, ErasureCount INTEGER NOT NULL, RestoreStatus INTEGER NOT NULL, SizeBytes BIGINT NOT NULL, ReplacementInstructions INTEGER NOT NULL, FragSizeBytes INTEGER NOT NULL DEFAULT 0, FileStateID INTEGER NOT NULL DEFAULT 1";
            }
        }

        public override string TableName {
            get { return "RestoreFiles"; }
        }

        public override string Columns {
            get { return "Id, SourcePath, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, ErasureCount, RestoreStatus, SizeBytes, ReplacementInstructions, FragSizeBytes, FileStateID"; }
        }

        public override IEnumerable<string> CreateIndicesText
        {
          get {
              // IF NOT EXISTS lets these statements run again on an existing database without
              // raising an error.
              return new[] {
                  "CREATE INDEX IF NOT EXISTS [IDX_RestoreFiles_StorageName] ON [RestoreFiles]([StorageName]  ASC)",
                  "CREATE INDEX IF NOT EXISTS [IDX_RestoreFiles_RestoreStatus] ON [RestoreFiles]([RestoreStatus]  ASC)"
              };
          }
        }
    }
}
