/*
 * Describes the RSVFrags table, which holds one row for each frag a storage machine reports. A row
 * is keyed by source file name, chunk and frag ID, and MachineID holds the machine's
 * RSVStorageMachines ID.
 */
using System.Collections.Generic;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.RSV
{
    internal class RSVFragsSchema : SchemaDefinition
    {
        #region Properties

        #region ColumnDefinition

        public override string ColumnDefinition
        {
            get
            {
                // MachineID may be NULL, and Name fits a 36-character GUID string.
                return "Name NVARCHAR(36) NOT NULL, ChunkID INTEGER NOT NULL, FragID INTEGER NOT NULL, MachineID INT";
            }
        }

        #endregion

        #region TableName

        public override string TableName
        {
            get { return "RSVFrags"; }
        }

        #endregion

        #region Columns

        public override string Columns
        {
            get { return "Name, ChunkID, FragID, MachineID"; }
        }

        #endregion

        #region CreateIndicesText

        public override IEnumerable<string> CreateIndicesText
        {
            get
            {
                // IF NOT EXISTS lets these statements run again without error. The unique index
                // spans all four columns, so the same frag from two machines is stored as two
                // rows, while INSERT OR IGNORE skips a repeat from the same machine.
                return new[]
                           {
                               "CREATE INDEX IF NOT EXISTS [IX_Frags_MachineID] ON [RSVFrags]([MachineID] )",
                               "CREATE INDEX IF NOT EXISTS [IX_Frags_Name] ON [RSVFrags]([Name] )",
                               "CREATE UNIQUE INDEX IF NOT EXISTS [IX_Frags_UNIQUE] ON [RSVFrags]([Name], ChunkID, FragID, MachineID)"
                           };
            }
        }
        #endregion

        #endregion

    }
}
