/*
 * Static one-call wrappers around the lineage database, shaped like the frags helpers but with no
 * canceller. Each method opens a LineageDatabase, runs one statement or command, and disposes the
 * database before returning. Non-queries and inserts open for write; queries, scalars, row counts,
 * row queries and existence checks open for read. Empty SQL and null commands raise
 * ArgumentNullException before anything is opened.
 */
using System;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Lineage
{
    public static class LineageHelper
    {
        #region ExecuteNonQuery

        public static int ExecuteNonQuery(string sql)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            // The using block disposes the database even when the statement throws.
            using (LineageDatabase db = LineageDatabase.OpenForWrite())
            {
                return db.ExecuteNonQuery(sql);
            }
        }

        public static int ExecuteNonQuery(SQLiteCommand cmd)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (LineageDatabase db = LineageDatabase.OpenForWrite())
            {
                return db.ExecuteNonQuery(cmd);
            }
        }

        #endregion

        #region ExecuteInsert
        public static int ExecuteInsert(string sql)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (LineageDatabase db = LineageDatabase.OpenForWrite())
            {
                return db.ExecuteInsert(sql);
            }
        }

        /// <summary>
        /// Runs on a database the caller already holds open and must dispose, and skips the
        /// argument check. The statement goes through ExecuteNonQuery, and its result is returned
        /// as is.
        /// </summary>
        public static int ExecuteInsert(string sql, LineageDatabase db)
        {
            return db.ExecuteNonQuery(sql);
        }

        public static int ExecuteInsert(SQLiteCommand cmd)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (LineageDatabase db = LineageDatabase.OpenForWrite())
            {
                return db.ExecuteInsert(cmd);
            }
        }
        #endregion

        #region ExecuteQuery

        /// <summary>
        /// Queries open the database with OpenForRead, while ExecuteNonQuery and ExecuteInsert use
        /// OpenForWrite.
        /// </summary>
        public static DataTable ExecuteQuery(string sql)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (LineageDatabase db = LineageDatabase.OpenForRead())
            {
                return db.ExecuteQuery(sql);
            }
        }

        public static DataTable ExecuteQuery(SQLiteCommand cmd)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (LineageDatabase db = LineageDatabase.OpenForRead())
            {
                return db.ExecuteQuery(cmd);
            }
        }

        #endregion

        #region ExecuteRowCount
        /// <summary>
        /// Counts the schema table's rows with QueryBuilder's total-row-count statement and casts
        /// the scalar to int.
        /// </summary>
        public static int RowCount(SchemaDefinition schema)
        {
            using (LineageDatabase db = LineageDatabase.OpenForRead())
            {
                return (int)db.ExecuteScalar(new QueryBuilder(schema).GetTotalRowCount());
            }
        }
        #endregion

        #region ExecuteScalar

        public static long ExecuteScalar(string sql)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (LineageDatabase db = LineageDatabase.OpenForRead())
            {
                return db.ExecuteScalar(sql);
            }
        }

        #endregion

        #region ExecuteRowQuery

        public static DataRow ExecuteRowQuery(string sql)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (LineageDatabase db = LineageDatabase.OpenForRead())
            {
                return db.ExecuteRowQuery(sql);
            }
        }

        public static DataRow ExecuteRowQuery(SQLiteCommand cmd)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (LineageDatabase db = LineageDatabase.OpenForRead())
            {
                return db.ExecuteRowQuery(cmd);
            }
        }
        #endregion

        #region ExecuteExists
        /// <summary>
        /// Execute a boolean sql query and return the result.
        /// </summary>
        /// <param name="sql">The SQL query to execute.</param>
        /// <returns>True if the statement is true.</returns>
        public static bool ExecuteExists(string sql)
        {
            bool result = false;

            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            // The command is taken after the argument check, so the finally block always has a
            // command to return to the pool, even when opening or querying fails.
            SQLiteCommand cmd = SQLiteCommandPool.Get(sql);

            try
            {
                using (LineageDatabase db = LineageDatabase.OpenForRead())
                {
                    result = db.ExecuteExists(cmd);
                }
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

            return result;
        }
        #endregion
    }
}
