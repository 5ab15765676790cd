using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace SOLROTIA.Database.Schema
{
    /// <summary>
    /// Base for a table schema. CreateTableText builds the CREATE TABLE statement from TableName
    /// and ColumnDefinition, and CreateIndicesText supplies the index statements that go with it.
    /// </summary>
    public abstract class SchemaDefinition
    {
        /// <summary>
        /// get columns used to create table
        /// </summary>
        public abstract string ColumnDefinition
        {
            get;
        }

        /// <summary>
        /// Get the target table name
        /// </summary>
        public abstract string TableName
        {
            get;
        }

        /// <summary>
        /// Get all of the column names
        /// </summary>
        public abstract string Columns
        {
            get;
        }

        /// <summary>
        /// Get the text used to create indexes
        /// </summary>
        public abstract IEnumerable<string> CreateIndicesText
        {
            get;
        }

        /// <summary>
        /// Return a SQL statement to create a table using the column definition
        /// </summary>
        /// <returns>Generated SQL statement</returns>
        public string CreateTableText()
        {
            StringBuilder stringBuilder = new StringBuilder();              
            // IF NOT EXISTS lets this run against a database that already has the table. Columns
            // added to ColumnDefinition later are not applied to such a table by this statement.
            stringBuilder.Append(string.Format("CREATE TABLE IF NOT EXISTS {0} (", this.TableName));

            stringBuilder.Append(this.ColumnDefinition);
            stringBuilder.Append(")");

            return stringBuilder.ToString();            
        }
    }
}
