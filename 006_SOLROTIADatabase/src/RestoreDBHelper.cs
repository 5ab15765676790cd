/*
 * Static one-shot wrappers around RestoreDatabase. Each call opens its own connection, runs one
 * statement and disposes the connection, so no two calls share a connection or a transaction.
 * Writes use OpenForWrite and reads use OpenForRead, so both inherit the retry-and-reset handling
 * of a bad database.
 */
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Schema;
namespace SOLROTIA.Database
{
    internal class RestoreDBHelper
    {
        #region Non-Queries

        public static int ExecuteNonQuery(string sql)
        {
            using (var db = RestoreDatabase.OpenForWrite())
                return db.ExecuteNonQuery(sql);
        }

        public static int ExecuteNonQuery(System.Data.SQLite.SQLiteCommand cmd)
        {
            using (var db = RestoreDatabase.OpenForWrite())
                return db.ExecuteNonQuery(cmd);
        }

        #endregion
        #region Inserts

        /// <summary>
        /// Both ExecuteInsert overloads forward to the database's ExecuteNonQuery and return its
        /// result.
        /// </summary>
        public static int ExecuteInsert(string sql)
        {
            using (var db = RestoreDatabase.OpenForWrite())
                return db.ExecuteNonQuery(sql);
        }

        public static int ExecuteInsert(System.Data.SQLite.SQLiteCommand cmd)
        {
            using (var db = RestoreDatabase.OpenForWrite())
                return db.ExecuteNonQuery(cmd);
        }

        #endregion
        #region Multi-row queries

        public static System.Data.DataTable ExecuteQuery(string sql)
        {
            using (var db = RestoreDatabase.OpenForRead())
                return db.ExecuteQuery(sql);
        }

        public static System.Data.DataTable ExecuteQuery(System.Data.SQLite.SQLiteCommand cmd)
        {
            using (var db = RestoreDatabase.OpenForRead())
                return db.ExecuteQuery(cmd);
        }        


        #endregion
        #region Get count

        /// <summary>
        /// Counts rows with a get count query
        /// </summary>
        public static int RowCount(SchemaDefinition schema)
        {
            // The scalar returned by the QueryBuilder row-count query is cast to int.
            using (var db = RestoreDatabase.OpenForRead())
                return (int)db.ExecuteScalar(new QueryBuilder(schema).GetTotalRowCount());
        }

        #endregion
        #region Single-row queries

        public static System.Data.DataRow ExecuteRowQuery(string sql)
        {
            using (var db = RestoreDatabase.OpenForRead())
                return db.ExecuteRowQuery(sql);
        }

        public static System.Data.DataRow ExecuteRowQuery(System.Data.SQLite.SQLiteCommand cmd)
        {
            using (var db = RestoreDatabase.OpenForRead())
                return db.ExecuteRowQuery(cmd);
        }

        #endregion
        #region Exists

        public static bool ExecuteExists(string sql)
        {
            using (var db = RestoreDatabase.OpenForRead())
                return db.ExecuteExists(sql);
        }

        #endregion
        #region ExecuteScalar

        /// <summary>
        /// Returns the database's scalar result as a long.
        /// </summary>
        public static long ExecuteScalar(string sql)
        {
            using (var db = RestoreDatabase.OpenForRead())
                return db.ExecuteScalar(sql);
        }

        #endregion
    }
}
