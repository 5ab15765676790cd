/*
 * Describes the UserMessage table as SQL fragments: column definitions, the table name, a column
 * list in the same order, and no extra indexes. ID uses AUTOINCREMENT, so SQLite assigns it and
 * does not reuse the value of a removed row.
 */
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Messaging.Schema
{
    public class UserMessagesSchema : SchemaDefinition
    {
        #region ISchemaDefinition Members

        #region ColumnDefinition

        public override string ColumnDefinition
        {
            get
            {
                // MessageText, DateRemoved and Expires may be NULL; every other column except ID
                // must be supplied on insert.
                return "ID INTEGER PRIMARY KEY AUTOINCREMENT, Key NVARCHAR(50) NOT NULL, TypeID INTEGER NOT NULL, PriorityID INTEGER NOT NULL, ScopeID INTEGER NOT NULL, ProcessID INTEGER NOT NULL, MessageText NVARCHAR(1000), DateCreated DATETIME NOT NULL, DateRemoved DATETIME NULL, Expires DATETIME NULL"; 
            }
        }
        #endregion


        #region TableName
        public override string TableName
        {
            get { return "UserMessage"; }
        }
        #endregion

        #region Columns
        public override string Columns
        {
            get { return "ID, Key, TypeID, PriorityID, ScopeID, ProcessID, MessageText, DateCreated, DateRemoved, Expires"; }
        }
        #endregion

        #region CreateIndicesText
        public override System.Collections.Generic.IEnumerable<string> CreateIndicesText
        {
            get { return new string[] { }; }
        }
        #endregion

        #endregion

    }
}
