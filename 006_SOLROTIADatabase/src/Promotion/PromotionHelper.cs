/*
 * Static wrappers that each run one statement against the promotion database. Every call opens its
 * own PromotionDatabase and disposes of it before returning. Writes go through OpenForWrite, which
 * uses a transaction, and reads go through OpenForRead. DataTable and DataRow results are handed
 * back after the database has been disposed.
 */
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Promotion
{
	internal class PromotionHelper
	{
		#region ExecuteNonQuery(string sql)
		public static int ExecuteNonQuery(string sql)
		{
			// The using block disposes of the database even when the statement throws.
			using (PromotionDatabase db = PromotionDatabase.OpenForWrite())
			{
				return db.ExecuteNonQuery(sql);
			}
		}
		#endregion

		#region ExecuteNonQuery(SQLiteCommand cmd)
		public static int ExecuteNonQuery(SQLiteCommand cmd)
		{
			using (PromotionDatabase db = PromotionDatabase.OpenForWrite())
			{
				return db.ExecuteNonQuery(cmd);
			}
		}
		#endregion
		
		#region ExecuteInsert(string sql)
		/// <summary>
		/// Works like ExecuteNonQuery and returns the number of affected rows, not the ID of a new
		/// row.
		/// </summary>
		public static int ExecuteInsert(string sql)
		{
		    using (PromotionDatabase db = PromotionDatabase.OpenForWrite())
		    {
                return db.ExecuteNonQuery(sql);
            }
        }
		#endregion
		
		#region ExecuteInsert(SQLiteCommand cmd)
		public static int ExecuteInsert(SQLiteCommand cmd)
		{
			using (PromotionDatabase db = PromotionDatabase.OpenForWrite())
			{
				return db.ExecuteNonQuery(cmd);
			}
		}
		#endregion

		#region ExecuteQuery(string sql)
		public static DataTable ExecuteQuery(string sql)
		{
		    using (PromotionDatabase db = PromotionDatabase.OpenForRead())
		    {
                return db.ExecuteQuery(sql);
            }
        }
		#endregion

		#region ExecuteQuery(SQLiteCommand cmd)
		public static DataTable ExecuteQuery(SQLiteCommand cmd)
		{
			using (PromotionDatabase db = PromotionDatabase.OpenForRead())
			{
				return db.ExecuteQuery(cmd);
			}
		}
		#endregion

        #region RowCount

        /// <summary>
        /// QueryBuilder builds the count statement from the schema, and the long result is narrowed
        /// to int.
        /// </summary>
        public static int RowCount(SchemaDefinition schema)
        {
            using (PromotionDatabase db = PromotionDatabase.OpenForRead())
            {
                return (int)db.ExecuteScalar(new QueryBuilder(schema).GetTotalRowCount());
            }
        }
        #endregion
		#region ExecuteRowQuery(string sql)
		/// <summary>
		/// Returns one row for the query; PromotionList treats a null result as no match.
		/// </summary>
		public static DataRow ExecuteRowQuery(string sql)
		{
		    using (PromotionDatabase db = PromotionDatabase.OpenForRead())
		    {
                return db.ExecuteRowQuery(sql);
            }
        }
		#endregion

		#region ExecuteRowQuery(SQLiteCommand cmd)
		public static DataRow ExecuteRowQuery(SQLiteCommand cmd)
		{
			using (PromotionDatabase db = PromotionDatabase.OpenForRead())
			{
				return db.ExecuteRowQuery(cmd);
			}
		}
		#endregion
		
		#region ExecuteExists(string sql)
		public static bool ExecuteExists(string sql)
		{
			using (PromotionDatabase db = PromotionDatabase.OpenForRead())
			{
				return db.ExecuteExists(sql);
			}
		}
		#endregion
		
		#region ExecuteScalar(string sql)
		public static long ExecuteScalar(string sql)
		{
			using (PromotionDatabase db = PromotionDatabase.OpenForRead())
			{
				return db.ExecuteScalar(sql);
			}
		}
		#endregion
	}
}
