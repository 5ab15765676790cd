/*
 * Describes the WarehouseDictionary SQLite table. Each row records one frag, keyed by source file
 * GUID, chunk ID and frag ID, with its hash, its length, and its position as a repository number
 * plus a byte offset. The schema properties supply the CREATE TABLE and CREATE INDEX text. The
 * static SQL strings are parameterised statements whose $ placeholders DictionaryWriter binds by
 * name.
 */
using System.Collections;
using System.Collections.Generic;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.FragWarehouse
{
    class DictionarySchema : SchemaDefinition
    {
        /// <summary>
        /// get columns used to create table
        /// </summary>
        public override string ColumnDefinition
        {
            get
            {
                // ID is filled by AUTOINCREMENT, so InsertSQL leaves it out and supplies only the
                // other seven columns.
                return "ID INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, " +
                        "SourceFileGUID GUID NOT NULL, " +
                        "ChunkID SMALLINT NOT NULL, " +
                        "FragID SMALLINT NOT NULL, " +
                        "Hash GUID NOT NULL, " +
                        "Length INT NOT NULL, " +
                        "RepositoryName SMALLINT NOT NULL, " +
                        "RepositoryOffset NOT NULL";
            }
        }

        /// <summary>
        /// Get the target table name
        /// </summary>
        public override string TableName
        {
            get
            {
                return @"WarehouseDictionary";
            }
        }

        /// <summary>
        /// Get all of the column names
        /// </summary>
        public override string Columns
        {
            get
            {
                return "ID, SourceFileGUID, CHunkID, FragID, Hash, Length, RepositoryName, RepositoryOffset";
            }
        }

        /// <summary>
        /// Get the text used to create indexes
        /// </summary>
        public override IEnumerable<string> CreateIndicesText
        {
            get
            {
                // This unique index makes a second insert of the same source file, chunk and frag
                // fail with a constraint error. DictionaryWriter.AddIndex reports that error as an
                // already existing frag rather than as a failure.
                yield return "CREATE UNIQUE INDEX IX_FragDesc_WarehouseDictionary ON " + "WarehouseDictionary (SourceFileGUID, ChunkID, FragID)";
                // Supports the lookups, deletes and per-repository grouping that filter on
                // RepositoryName.
                yield return "CREATE INDEX IX_RepositoryName_WarehouseDictionary ON " + "WarehouseDictionary (RepositoryName)";
            }
        }

        #region SQL statements
        public static readonly string InsertSQL =
                              @"INSERT INTO WarehouseDictionary ( SourceFileGUID, CHunkID, FragID, Hash, Length, RepositoryName, RepositoryOffset) 
                          VALUES ($SourceFileGUID, $ChunkID, $FragID, $Hash, $Length, $RepositoryName, $RepositoryOffset)";

        public static readonly string DeleteSQL =
            @"DELETE FROM WarehouseDictionary WHERE SourceFileGUID = $SourceFileGUID AND ChunkID = $ChunkID AND FragID = $FragID";

        public static readonly string DeleteByRepositorySQL =
            @"DELETE FROM WarehouseDictionary WHERE RepositoryName = $RepositoryName";

        /// <summary>
        /// Sets the offset of a single frag, found by its three-part key.
        /// </summary>
        public static readonly string UpdateOffsetSQL =
            @"UPDATE WarehouseDictionary SET RepositoryOffset = $RepositoryOffset WHERE SourceFileGUID = $SourceFileGUID AND ChunkID = $ChunkID AND FragID = $FragID";
        #endregion

    }
}
