/*
 * Describes RSVStorageMachines, which holds one row per storage machine GUID. Each row has an
 * autoincrement ID that RSVFrags.MachineID refers to, plus Responded, SentRequest and HashesMatch
 * flags.
 */
using System.Collections.Generic;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.RSV
{
    internal class RSVStorageMachinesSchema : SchemaDefinition
    {
        #region Properties

        #region ColumnDefinition

        public override string ColumnDefinition
        {
            get
            {
                // The flags default to 0, so a machine added with only a StorageName starts as not
                // sent and not responded, and GetNotStartedList picks it up.
                return @"ID INTEGER PRIMARY KEY AUTOINCREMENT, StorageName NVARCHAR(36) UNIQUE NOT NULL, Responded BOOLEAN DEFAULT 0, SentRequest BOOLEAN DEFAULT 0, HashesMatch BOOLEAN DEFAULT 0";
            }
        }

        #endregion

        #region TableName

        public override string TableName
        {
            get { return "RSVStorageMachines"; }
        }

        #endregion

        #region Columns

        public override string Columns
        {
            get { return "ID, StorageName, Responded, SentRequest, HashesMatch"; }
        }

        #endregion

        #region CreateIndicesText

        public override IEnumerable<string> CreateIndicesText
        {
            get
            {
                return new[]
                           {
                               "CREATE INDEX IF NOT EXISTS [IDX_StoragMachines_StorageName] ON [RSVStorageMachines]([StorageName]  ASC)"
                           };
            }
        }

        #endregion

        #endregion

    }
}
