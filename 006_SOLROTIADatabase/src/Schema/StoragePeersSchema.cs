/*
 * Describes the StoragePeers table, with one row per storage peer keyed by a unique GUID-length
 * name. Each row tracks request and download completion, transfer mode and state, fragment
 * progress, contact times and failure counters.
 */
using System.Collections.Generic;

namespace SOLROTIA.Database.Schema {
    public class StoragePeersSchema : SchemaDefinition
    {
        public override string ColumnDefinition {
            get {
                // JunkPackagesReceived, ConsecutiveFails and RelayOnly start at 0 when an insert
                // omits them; the other tracking columns stay NULL until set.
                return "Id INTEGER PRIMARY KEY AUTOINCREMENT, StorageName NVARCHAR(36) UNIQUE NOT NULL, RequestComplete DATETIME, DownloadComplete DATETIME, TransferMode INTEGER, TransferState INTEGER, TotalFrags INTEGER, FragsReceived INTEGER, LastContactAttempt DATETIME,  LastReceivedDate DATETIME, JunkPackagesReceived INTEGER DEFAULT 0, ConsecutiveFails INTEGER DEFAULT 0, RelayOnly INTEGER DEFAULT 0 ";
            }
        }

        public override string TableName {
            get { return "StoragePeers"; }
        }

        public override string Columns {
            get { return "Id, StorageName, RequestComplete, DownloadComplete, TransferMode, TransferState, TotalFrags, FragsReceived, LastContactAttempt,LastReceivedDate, JunkPackagesReceived, ConsecutiveFails, RelayOnly"; }
        }

        public override IEnumerable<string> CreateIndicesText
        {
            get {
                // Indexes on Id and StorageName are created only if they are absent.
                return new[] {
                    "CREATE INDEX IF NOT EXISTS [IDX_StoragePeers_Id] ON [StoragePeers]([Id]  ASC)",
                    "CREATE INDEX IF NOT EXISTS [IDX_StoragePeers_Name] ON [StoragePeers]([StorageName]  ASC)"
                };
            }
        }
    }
}
