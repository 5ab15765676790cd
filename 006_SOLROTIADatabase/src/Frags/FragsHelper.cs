/*
 * Static one-call wrappers around the frags database. Each method opens a FragsDatabase with the
 * supplied canceller, runs a single statement or command, and disposes the database before
 * returning. Non-queries and inserts open for write, while queries, scalars, row counts, row
 * queries and existence checks open for read. Null or empty SQL text and null commands are
 * rejected with ArgumentNullException before any database is opened.
 */
using System;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Frags
{
    public static class FragsHelper
    {
        #region ExecuteNonQuery
        public static int ExecuteNonQuery(string sql, OperationCanceller canceller)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            // The using block disposes the database even when the statement throws. As a result, a
            // series of calls through these helpers opens a separate database each time.
            using (FragsDatabase db = FragsDatabase.OpenForWrite(canceller))
            {
                return db.ExecuteNonQuery(sql);
            }
        }

        public static int ExecuteNonQuery(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (FragsDatabase db = FragsDatabase.OpenForWrite(canceller))
            {
                return db.ExecuteNonQuery(cmd);
            }
        }
        #endregion

        #region ExecuteInsert
        public static int ExecuteInsert(string sql, OperationCanceller canceller)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (FragsDatabase db = FragsDatabase.OpenForWrite(canceller))
            {
                return db.ExecuteInsert(sql);
            }
        }

        /// <summary>
        /// This overload runs on a database the caller already holds open, does no argument check,
        /// and leaves disposal to the caller. The statement goes through ExecuteNonQuery, and that
        /// method's result is returned.
        /// </summary>
        public static int ExecuteInsert(string sql, FragsDatabase db)
        {
            return db.ExecuteNonQuery(sql);
        }

        public static int ExecuteInsert(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (FragsDatabase db = FragsDatabase.OpenForWrite(canceller))
            {
                return db.ExecuteInsert(cmd);
            }
        }
        #endregion

        #region ExecuteQuery
        public static DataTable ExecuteQuery(string sql, OperationCanceller canceller)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (FragsDatabase db = FragsDatabase.OpenForRead(canceller))
            {
                return db.ExecuteQuery(sql);
            }
        }

        public static DataTable ExecuteQuery(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (FragsDatabase db = FragsDatabase.OpenForRead(canceller))
            {
                return db.ExecuteQuery(cmd);
            }
        }
        #endregion

        #region ExecuteRowCount
        /// <summary>
        /// Counts rows in the schema's table using the statement that QueryBuilder builds for that
        /// schema, and casts the scalar result to int.
        /// </summary>
        public static int RowCount(SchemaDefinition schema, OperationCanceller canceller)
        {
            using (FragsDatabase db = FragsDatabase.OpenForRead(canceller))
            {
                return (int)db.ExecuteScalar(new QueryBuilder(schema).GetTotalRowCount());
            }
        }
        #endregion

        #region ExecuteScalar
        public static long ExecuteScalar(string sql, OperationCanceller canceller)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (FragsDatabase db = FragsDatabase.OpenForRead(canceller))
            {
                return db.ExecuteScalar(sql);
            }
        }
        #endregion

        #region ExecuteRowQuery
        public static DataRow ExecuteRowQuery(string sql, OperationCanceller canceller)
        {
            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            using (FragsDatabase db = FragsDatabase.OpenForRead(canceller))
            {
                return db.ExecuteRowQuery(sql);
            }
        }

        public static DataRow ExecuteRowQuery(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
                throw new ArgumentNullException("Invalid Command");

            using (FragsDatabase db = FragsDatabase.OpenForRead(canceller))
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
        public static bool ExecuteExists(string sql, OperationCanceller canceller)
        {
            bool result = false;

            if (String.IsNullOrEmpty(sql))
                throw new ArgumentNullException("SQL statement is null or empty");

            // The pooled command is taken only after the argument check. That way the finally
            // block always has a command to return, even when opening the database or running the
            // query throws.
            SQLiteCommand cmd = SQLiteCommandPool.Get(sql);

            try
            {
                using (FragsDatabase db = FragsDatabase.OpenForRead(canceller))
                {
                    // The database evaluates the command as a boolean, as with a SELECT EXISTS
                    // statement.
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
