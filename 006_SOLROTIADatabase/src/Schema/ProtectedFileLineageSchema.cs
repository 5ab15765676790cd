using System.Collections.Generic;

namespace SOLROTIA.Database.Schema
{
    /// <summary>
    /// Schema of the table relating directories to files at a given Depth. It has no primary key,
    /// only a unique index.
    /// </summary>
    public class ProtectedFileLineageSchema : SchemaDefinition
    {
        /// <summary>
        /// get columns used to create table
        /// </summary>
        public override string ColumnDefinition
        {
            get
            {
                return "DirectoryID INTEGER NOT NULL, " +
                        "FileID INTEGER NOT NULL, " +        
                        "Depth INTEGER NOT NULL";
            }
        }
                                                                            
        /// <summary>
        /// Get the target table name
        /// </summary>
        public override string TableName
        {
            get
            {
                return @"ProtectedFileLineage";
            }
        }

        /// <summary>
        /// Get all of the column names
        /// </summary>
        public override string Columns
        {
            get
            {
                return "DirectoryID, FileID, Depth";
            }
        }
        /// <summary>
        /// Get the text used to create indexes
        /// </summary>
        public override IEnumerable<string> CreateIndicesText
        {
            get
            {
                // Each (DirectoryID, FileID) pair can appear only once, so a file has one Depth
                // per directory.
                return new string[] { 
                    "CREATE UNIQUE INDEX IF NOT EXISTS [UIX_ProtectedFileLineage] ON " +
                    "[ProtectedFileLineage]([DirectoryID], [FileID])" 
                    };
            }
        }
    }
}
