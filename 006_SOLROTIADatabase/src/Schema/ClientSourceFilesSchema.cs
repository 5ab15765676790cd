/*
 * Declares the ProtectedFiles table, with one row per protected source file. A row holds the
 * file's drive, name and name hash, a source hash with its type, and a unique storage name. It
 * also holds split, source and erasure counts, a date for each processing stage, file and process
 * states with their change dates, a decay rating, size, last write date, compression type and FRN.
 * Columns repeats every column name in definition order, so a column added to one must also be
 * added to the other.
 */
using System.Collections.Generic;

namespace SOLROTIA.Database.Schema
{
    public class ClientSourceFilesSchema : SchemaDefinition
    {
        #region abstract interface

        /// <summary>
        /// StorageName is 36 characters to hold a GUID string, and UNIQUE rejects a second row with
        /// the same one. Most dates are NOT NULL, so an insert must supply them. SourceHash,
        /// SizeBytes, LastWriteDate and the decay and first-protected dates may be null.
        /// CompressionType defaults to 2 and FRN to NULL, so an insert can omit both.
        /// </summary>
        public override string ColumnDefinition
        {
            get { return "ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                        "DriveID INTEGER NOT NULL, " + 
                        "SourceName NVARCHAR(32000) NOT NULL, " +
                        "SourceNameHash BIGINT, " + 
                        "SourceHash NVARCHAR(512) NULL, " +
                        "SourceHashTypeId INTEGER NOT NULL, " +
                        "StorageName NVARCHAR(36) UNIQUE NOT NULL, " + 
                        "AliasName NVARCHAR(296), " +
                        "SplitCount INTEGER NOT NULL, " +
                        "SourceCount INTEGER NOT NULL, " +
                        "ErasureCount INTEGER NOT NULL, " +
                        "DateAcquired DATETIME NOT NULL, " +
                        "DateCompressed DATETIME NOT NULL, " +
                        "DateEncrypted DATETIME NOT NULL, " +
                        "DateMerged DATETIME NOT NULL, " +
                        "DateSplit DATETIME NOT NULL, " +
                        "DateErasured DATETIME NOT NULL, " +
                        "DatePackaged DATETIME NOT NULL, " +
                        "FileStateID INTEGER NOT NULL, " +
                        "FileStateModifiedDate DATETIME NOT NULL, " +
                        "DecayRating INTEGER," +
                        "SizeBytes BIGINT NULL, " +
                        "LastWriteDate DATETIME NULL, " +
                        "ProcessStateID INTEGER NOT NULL, " +
                        "ProcessStateModifiedDate DATETIME NOT NULL," +
                        "DecayRatingModifiedDate DATETIME NULL, " +
                        "FirstTimeProtectedDate DATETIME NULL, " +
                        "CompressionType INTEGER DEFAULT(2) NOT NULL, " +
                        "FRN [BIGINT] DEFAULT NULL"; }
        }

        public override string TableName
        {
            get { return "ProtectedFiles"; }
        }

        public override string Columns
        {
            get { return "ID, DriveID, SourceName, SourceNameHash, SourceHash, SourceHashTypeId, " +
                         "StorageName, AliasName, SplitCount, SourceCount, " + 
                         "ErasureCount ," + 
                         "DateAcquired, DateCompressed, DateEncrypted, DateMerged, " + 
                         "DateSplit, DateErasured, DatePackaged, FileStateID, " + 
                         "FileStateModifiedDate ," +
                         "DecayRating, SizeBytes, LastWriteDate, " +
                         "ProcessStateID, ProcessStateModifiedDate, DecayRatingModifiedDate, FirstTimeProtectedDate, CompressionType, FRN"; }
        }

        /// <summary>
        /// One single-column index each on the file-state date, name hash, decay rating, drive,
        /// file state, process state and its date, decay rating date, first-protected date and
        /// size. IF NOT EXISTS lets the statements run again against a database that already has
        /// them.
        /// </summary>
        public override IEnumerable<string> CreateIndicesText
        {
            get
            {
                return new[]
                           {"CREATE INDEX IF NOT EXISTS [IDX_ProtectedFiles_FileStateModifiedDate] ON [ProtectedFiles](" + 
                            "[FileStateModifiedDate]  ASC) ",
                           "CREATE INDEX IF NOT EXISTS [IDX_ProtectedFiles_SourceNameHash] ON [ProtectedFiles](" +
                            "[SourceNameHash] ASC)",
                           "CREATE INDEX IF NOT EXISTS [IDX_ProtectedFiles_DecayRating] ON [ProtectedFiles](" +
                            "[DecayRating]  ASC)",
                           "CREATE INDEX IF NOT EXISTS [IDX_ProtectedFiles_DriveID] ON [ProtectedFiles]([DriveID]  ASC)",
                           "CREATE INDEX IF NOT EXISTS [IDX_ProtectedFiles_FileStateID] ON [ProtectedFiles]([FileStateID] ASC)",
                           "CREATE INDEX IF NOT EXISTS IX_ProtectedFiles_ProcessStateID ON ProtectedFiles (ProcessStateID ASC)",
                           "CREATE INDEX IF NOT EXISTS IX_ProtectedFiles_ProcessStateModDate ON ProtectedFiles (ProcessStateModifiedDate ASC)",
                           "CREATE INDEX IF NOT EXISTS IX_ProtectedFiles_DecayRatingModDate ON ProtectedFiles (DecayRatingModifiedDate ASC)",
                           "CREATE INDEX IF NOT EXISTS IX_ProtectedFiles_FirstTimeProtectedDate ON ProtectedFiles (FirstTimeProtectedDate ASC)",
                           "CREATE INDEX IF NOT EXISTS IX_ProtectedFiles_SizeBytes ON ProtectedFiles (SizeBytes ASC)"
                            };
            }
        }

        #endregion
    }
}
