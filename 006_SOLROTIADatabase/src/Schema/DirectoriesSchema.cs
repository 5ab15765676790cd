using System.Collections.Generic;
namespace SOLROTIA.Database.Schema
{
    /// <summary>
    /// Schema of the directory table. ParentID may be null; both the schema and the unique index
    /// allow it.
    /// </summary>
    public class DirectoriesSchema : SchemaDefinition
    {
        /// <summary>
        /// get columns used to create table
        /// </summary>
        public override string ColumnDefinition
        {
            get
            {
                return "ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                        "DriveID INTEGER NOT NULL, " +
                        "Path NVARCHAR(32000) NOT NULL, " +
                        "ParentID INTEGER";
            }
        }

        /// <summary>
        /// Get the target table name
        /// </summary>
        public override string TableName
        {
            get
            {
                return @"Directories";
            }
        }

        /// <summary>
        /// Get all of the column names
        /// </summary>
        public override string Columns
        {
            get
            {
                return "ID, DriveID, Path, ParentID";
            }
        }

        /// <summary>
        /// Get the text used to create indexes
        /// </summary>
        public override IEnumerable<string> CreateIndicesText
        {
            get {
                // IF NOT EXISTS makes this statement safe to re-run. The warehouse dictionary's
                // indexes lack it, so those fail if they already exist.
                yield return "CREATE UNIQUE INDEX IF NOT EXISTS [UIX_Directories_Path] ON " +
                            "[Directories]([Path], [DriveID])";
            }
        }
    }
}
