/*
 * Declares the Drives table behind the Drives record: an auto-increment ID, a two-character
 * letter, a unique eight-character VSN and a DriveStateID that defaults to 1. It adds one index on
 * Letter built with NOCASE collation.
 */
using System.Collections.Generic;

namespace SOLROTIA.Database.Schema
{
    public class DrivesSchema : SchemaDefinition
    {
        #region abstract interface

        public override string ColumnDefinition
        {
            get { return "ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                  "Letter NVARCHAR(2) NOT NULL, " +
                                  "VSN NVARCHAR(8) UNIQUE NOT NULL, "+
                                  "DriveStateID INTEGER DEFAULT 1 NOT NULL"; }
        }

        public override string TableName
        {
            get { return "Drives"; }
        }

        public override string Columns
        {
            get { return "ID, Letter, VSN, DriveStateID"; }
        }

        public override IEnumerable<string> CreateIndicesText
        {
            get { yield return "CREATE INDEX IF NOT EXISTS [IDX_Drives_Letter] ON [Drives]([Letter] COLLATE NOCASE ASC)"; }
        }

        #endregion
    }
}
