/*
 * Static one-call wrappers over the backup database. Each method validates its argument and opens
 * a fresh BackupDatabase. It runs a single statement and disposes the database before returning,
 * so no connection or transaction outlives a call. Statements that change data open with
 * OpenForWrite, while queries, scalars, row counts and existence checks use OpenForRead.
 */
using SOLROTIA.Common.Threading;
using System;
using System.Data.SQLite;
using System.Data;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database
{
    public static class BackupHelper
    {
        /// <summary>
        /// The empty-string check runs before any database is opened, so bad input never takes the
        /// backup lock.
        /// </summary>
        public static int ExecuteNonQuery(string sql, OperationCanceller canceller)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            int result = -1;
            // OpenForWrite opens with a transaction, and disposing it at the end of the using
            // block ends this call's connection.
            using (BackupDatabase ldb = BackupDatabase.OpenForWrite(canceller))
            {
                result = ldb.ExecuteNonQuery(sql);
            }

            return result;
        }
        public static int ExecuteNonQuery(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }
            
            int result = -1;


            using (BackupDatabase ldb = BackupDatabase.OpenForWrite(canceller))
            {
                result = ldb.ExecuteNonQuery(cmd);
            }
           
            return result;
        }

        /// <summary>
        /// Returns whatever the instance's ExecuteInsert reports, on a write connection that is
        /// disposed before returning.
        /// </summary>
        public static int ExecuteInsert(string sql, OperationCanceller canceller)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            int result = -1;
            using (BackupDatabase ldb = BackupDatabase.OpenForWrite(canceller))
            {
                result = ldb.ExecuteInsert(sql);
            }

            return result;
        }
        public static int ExecuteInsert(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            int result = -1;

           
                using (BackupDatabase ldb = BackupDatabase.OpenForWrite(canceller))
                {
                    result = ldb.ExecuteInsert(cmd);
                }
           
            return result;
        }

        /// <summary>
        /// The new DataTable is replaced by the query result. It is kept only if the query call
        /// throws, in which case it is never returned anyway.
        /// </summary>
        public static DataTable ExecuteQuery(string sql, OperationCanceller canceller)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            DataTable result = new DataTable();
            using (BackupDatabase ldb = BackupDatabase.OpenForRead(canceller))
            {
                result = ldb.ExecuteQuery(sql);
            }

            return result;
        }
        public static DataTable ExecuteQuery(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }
            
            DataTable result = new DataTable();
        
            using (BackupDatabase ldb = BackupDatabase.OpenForRead(canceller))
            {
                result = ldb.ExecuteQuery(cmd);
            }
       
            return result;
        }

        /// <summary>
        /// Counts all rows of the given schema's table using QueryBuilder's total-row-count SQL.
        /// The scalar is cast to Int32.
        /// </summary>
        public static Int32 RowCount(SchemaDefinition schema, OperationCanceller canceller)
        {
            Int32 result = 0;

            using (BackupDatabase ldb = BackupDatabase.OpenForRead(canceller))
            {
                result = (Int32)ldb.ExecuteScalar(new QueryBuilder(schema).GetTotalRowCount());
            }

            return result;
        }

        // The assumption that there is a single field result and any additional rows 
        // are ignored for this function.
        public static long ExecuteScalar(string sql, OperationCanceller canceller)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            long result = 0;
            using (BackupDatabase ldb = BackupDatabase.OpenForRead(canceller))
            {
                result = ldb.ExecuteScalar(sql);
            }
            
            return result;
        }

        /// <summary>
        /// Returns whatever the instance's ExecuteRowQuery yields for the statement, on a read
        /// connection closed before returning.
        /// </summary>
        public static DataRow ExecuteRowQuery(string sql, OperationCanceller canceller)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            DataRow dataRow;
            using (BackupDatabase ldb = BackupDatabase.OpenForRead(canceller))
            {
               dataRow = ldb.ExecuteRowQuery(sql);
            }
            return dataRow;
        }
        public static DataRow ExecuteRowQuery(SQLiteCommand cmd, OperationCanceller canceller)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            DataRow dataRow;
            using (BackupDatabase ldb = BackupDatabase.OpenForRead(canceller))
            {
                dataRow = ldb.ExecuteRowQuery(cmd);
            }

            return dataRow;
        }

        /// <summary>
        /// The SQL is wrapped in a pooled command. The finally block returns that command to the
        /// pool even when opening the database or running the check throws.
        /// </summary>
        public static bool ExecuteExists(string sql, OperationCanceller canceller) 
        {
            bool result = false;
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }


            SQLiteCommand cmd = SQLiteCommandPool.Get(sql);

            try
            {
            
                using (BackupDatabase ldb = BackupDatabase.OpenForRead(canceller))
                {
                    result = ldb.ExecuteExists(cmd);
                }
              
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }
  
            return result;
        }
    }
}
