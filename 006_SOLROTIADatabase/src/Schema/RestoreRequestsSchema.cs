/*
 * Describes the RestoreRequests table, with one row per restore request between a source and a
 * destination machine. Each row carries cancel, suspend and packaging flags, a database drive,
 * name and row id, a file list blob, a date and a relay flag.
 */
using System.Collections.Generic;

namespace SOLROTIA.Database.Schema {
    public class RestoreRequestsSchema : SchemaDefinition
    {
        public override string ColumnDefinition {
            get {
                // The embedded line breaks and indentation are only whitespace inside the SQL
                // column list; RelayOnly defaults to 0 when omitted.
                return "RestoreRequestID INTEGER PRIMARY KEY, DestinationMachineName NVARCHAR(36), SourceMachineName NVARCHAR(36), RequestTypeID INTEGER, Cancelled BOOL,\r\n" +
                            "                            SuspendTransfer BOOL, PackagingComplete BOOL, DBDrive NVARCHAR(3), DBName NVARCHAR(36), \r\n" +
                            "                            DBRowID INTEGER, FileList BLOB, Date DATETIME, RelayOnly INTEGER DEFAULT 0";
            }
        }

        public override string TableName {
            get { return "RestoreRequests"; }
        }

        public override string Columns {
            get { return "RestoreRequestID, DestinationMachineName, SourceMachineName, RequestTypeID, Cancelled, SuspendTransfer, PackagingComplete, DBDrive, DBName, DBRowID, FileList, Date, RelayOnly"; }
        }

        public override IEnumerable<string> CreateIndicesText
        {
          get {
              // Returns an empty sequence, so no indices are defined for this table.
              return new string[0];
          }
        }
    }
}
