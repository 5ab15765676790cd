/*
 * Wraps each messaging-database call in its own short-lived connection, disposed before the method
 * returns. Writes go through OpenForWrite, which uses a transaction, and reads go through
 * OpenForRead, which does not. Callers never hold a connection or share one between calls.
 */
using System.Data;
using System.Data.SQLite;

namespace SOLROTIA.Database.Messaging
{
    /// <summary>
    /// Each method opens a connection, runs one statement and disposes the connection, so two calls
    /// never share a transaction.
    /// </summary>
    internal class MessagingHelper
    {
        // Write methods
        public static int ExecuteNonQuery(string sql)
        {
            using (var db = MessagingDatabase.OpenForWrite())
            {
                return db.ExecuteNonQuery(sql);
            }
        }

        public static int ExecuteNonQuery(SQLiteCommand cmd)
        {
            using (var db = MessagingDatabase.OpenForWrite())
            {
                return db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Executes an insert and returns the number of affected rows.
        /// </summary>
        /// <returns></returns>
        public static int ExecuteInsert(string sql)
        {
			using (var db = MessagingDatabase.OpenForWrite())
            {
                 // The result is the affected-row count from ExecuteNonQuery, not a new row ID.
                 return db.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// Executes an insert and returns the number of affected rows.
        /// </summary>
        /// <returns></returns>
        public static int ExecuteInsert(SQLiteCommand cmd)
        {
			using (var db = MessagingDatabase.OpenForWrite())
			{
				return db.ExecuteNonQuery(cmd);
			}
        }

        // Read methods
        public static DataTable ExecuteQuery(string sql)
        {
			using (var db = MessagingDatabase.OpenForRead())
			{
				// The table is returned after the connection has been disposed, so callers work on
				// the materialised rows.
				return db.ExecuteQuery(sql);
			}
        }

        public static DataTable ExecuteQuery(SQLiteCommand cmd)
        {
			using (var db = MessagingDatabase.OpenForRead())
			{
				return db.ExecuteQuery(cmd);
			}
        }

        /// <summary>
        /// Gets the number of rows in a table
        /// </summary>
        public static int RowCount(SOLROTIA.Database.Schema.SchemaDefinition schema)
        {
			using (var db = MessagingDatabase.OpenForRead())
			{
				// The scalar is cast to int, so the count must fit in 32 bits.
				return (int)db.ExecuteScalar(new QueryBuilder(schema).GetTotalRowCount());
			}
        }

        public static DataRow ExecuteRowQuery(string sql)
        {
			using (var db = MessagingDatabase.OpenForRead())
			{
            	 return db.ExecuteRowQuery(sql);
			}
        }

        public static DataRow ExecuteRowQuery(SQLiteCommand cmd)
        {
			using (var db = MessagingDatabase.OpenForRead())
			{
            	// The returned row is null when nothing matches, which the record mapper in
            	// UserMessagesList turns into a null record.
            	return db.ExecuteRowQuery(cmd);
			}
        }


        public static bool ExecuteExists(string sql)
        {
			using (var db = MessagingDatabase.OpenForRead())
			{
                return db.ExecuteExists(sql);
			}
        }

        public static long ExecuteScalar(string sql)
        {
			using (var db = MessagingDatabase.OpenForRead())
			{
            	return db.ExecuteScalar(sql);
			}
        }
    }
}
