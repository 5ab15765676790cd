/*
 * Reads query results page by page using keyset paging on a row ID column. Each page asks for rows
 * whose ID is at least the next expected ID, ordered by that ID and limited to the page size, and
 * then moves the next ID past the last row read. MoveNext serves items from the cached page and
 * fetches a new page only when that one runs out. It stops when a fetch comes back empty or
 * cancellation is pending. Subclasses decide only where the SQL runs: on a given backup database
 * instance, through BackupHelper, or on a restore database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Threading;
using System.Data;
using SOLROTIA.Logging;
using System.Data.SQLite;

namespace SOLROTIA.Database.Paging
{
    public abstract class SingleDBPageEnumerator<T> : BasePageEnumerator<T> where T : IDBData, new()
    {
        #region Abstract Methods
        protected abstract DataTable ExecuteDatabaseQuery(string sql);
        #endregion

        #region Properties
        public int CurrentFirstRowID { get; private set; }
        private bool GetNextCalledOnce;
        #endregion

        #region Constructors
        public SingleDBPageEnumerator(string sqlQuery, string rowIDText, int pageSize, SOLROTIA.Common.Threading.OperationCanceller oc) :
            this(sqlQuery, rowIDText, pageSize, 0, oc)
        {
        }

        readonly string SQLSelectStatement = "";
        readonly string RowIDText = "";
        private int NextRowID = -1;

        public SingleDBPageEnumerator(string sqlQuery, string rowIDText, int pageSize, int firstRowID, SOLROTIA.Common.Threading.OperationCanceller oc) :
            base(pageSize, oc)
        {
            // The row ID condition is joined to an existing filter with AND, or starts a new
            // WHERE. The check is case-sensitive, so the caller's filter must use uppercase WHERE.
            if (sqlQuery.Contains("WHERE"))
            {
                sqlQuery += " AND ";
            }
            else
            {
                sqlQuery += " WHERE ";
            }
            SQLSelectStatement = sqlQuery;
            RowIDText = rowIDText;
            NextRowID = firstRowID;
        }
        #endregion

        #region IEnumerator Methods
        public override bool MoveNext()
        {
            if (this.IsCancellationPending)
            {
                return false;
            }

            if (!GetNextCalledOnce)
            {
                TCache = GetNextList();
                TCacheEnum = TCache.GetEnumerator();
            }

            // Serves the next item from the current page. Another page is fetched only once this
            // one is exhausted, and an empty page ends the enumeration.
            if (TCacheEnum.MoveNext())
            {
                return true;
            }

            TCache = GetNextList();
            TCacheEnum = TCache.GetEnumerator();
            return TCacheEnum.MoveNext();
        }

        public override void Reset()
        {
            // Set the rowID to 0 to restart the query
            NextRowID = 0;
        }

        #endregion
        private List<T> GetNextList()
        {
            var cacheList = new List<T>();
            if (this.IsCancellationPending)
            {
                return cacheList;
            }
            var nextFirstRowID = 0;

            GetNextCalledOnce = true;
            // Example: with the base query SELECT * FROM Files, RowIDText Files.ROWID, a page size
            // of 100 and NextRowID 0, the text becomes SELECT * FROM Files WHERE Files.ROWID >= 0
            // ORDER BY Files.ROWID LIMIT 100.
            string sqlQuery = $"{SQLSelectStatement} {RowIDText} >= {NextRowID} ORDER BY {RowIDText} LIMIT {MaxPageSize}";
            // Result columns have no table prefix, so Files.ROWID is read from each row as ROWID.
            var rowIDName = RowIDText.Contains('.') ? RowIDText.Split('.')[1] : RowIDText;
            try
            {
                DataTable dt = ExecuteDatabaseQuery(sqlQuery);
                foreach (DataRow r in dt.Select())
                {
                    if (this.IsCancellationPending)
                    {
                        break;
                    }

                    T t;
                    // ClientSourceFile rows come from ClientSourceFilePool rather than being
                    // constructed. Every other type is built with its parameterless constructor
                    // and filled from the row.
                    if (typeof(T) == typeof(Backup.Record.ClientSourceFile))
                    {
                        t = (T)(object)ClientSourceFilePool.Get(r);
                    }
                    else
                    {
                        t = Activator.CreateInstance<T>();
                        t.InitializeFromDataRow(r);
                    }
                    cacheList.Add(t);

                    // Rows arrive in ascending ID order, so this ends up holding the ID of the
                    // last row kept, even when cancellation stops the loop early.
                    nextFirstRowID = Convert.ToInt32(r[rowIDName]);
                }
            }
            catch (FormatException fe)
            {
                LANVADEXLogger.Error(LogKey.DatabaseQuery, $"Failure in single database page enumerator.  SQL = {sqlQuery}", fe, true);
                throw;
            }
            catch (SQLiteException se)
            {
                LANVADEXLogger.Error(LogKey.DatabaseQuery, $"Failure in single database page enumerator.  SQL = {sqlQuery}", se);
                throw;
            }

            CurrentFirstRowID = NextRowID;
            // If the last ID read was 250, the next page starts at 251, so no row is read twice.
            // CurrentFirstRowID keeps the lower bound that this page was queried with.
            NextRowID = nextFirstRowID + 1;

            return cacheList;
        }

        public override void Dispose()
        {
        }
    }

    public class BackupDBPageEnumerator<T> : SingleDBPageEnumerator<T> where T : IDBData, new()
    {
        public BackupDBPageEnumerator(string sqlQuery, string rowIDText, SOLROTIA.Common.Threading.OperationCanceller oc) :
            base(sqlQuery, rowIDText, 100, oc)
        {
        }
        private BaseDatabase databaseInstance;

        public BackupDBPageEnumerator(string sqlQuery, string rowIDText, BaseDatabase db, SOLROTIA.Common.Threading.OperationCanceller oc) :
            base(sqlQuery, rowIDText, 100, oc)
        {
            this.databaseInstance = db;
        }

        /// <summary>
        /// Uses the database instance passed to the constructor if there is one; otherwise the
        /// query runs through BackupHelper with this enumerator's canceller.
        /// </summary>
        protected override DataTable ExecuteDatabaseQuery(string sql)
        {
            if (this.databaseInstance != null)
            {
                return this.databaseInstance.ExecuteQuery(sql);
            }

            return BackupHelper.ExecuteQuery(sql, Canceller);
        }
    }

    internal class BackupDBPageEnumeratorType2<T> : DBPageEnumeratorType2<T> where T : IDBData, new()
    {
        public BackupDBPageEnumeratorType2(string sqlQuery, string rowIDText, string rowIDPlaceHolder, int firstRowID, int lastRowID, SOLROTIA.Common.Threading.OperationCanceller oc) :
            base(sqlQuery, rowIDText, rowIDPlaceHolder, 100, firstRowID, lastRowID, oc)
        {
        }

        public BackupDBPageEnumeratorType2(string sqlQuery, string rowIDText, string rowIDPlaceHolder, int pageSize, int firstRowID, int lastRowID, SOLROTIA.Common.Threading.OperationCanceller oc) :
            base(sqlQuery, rowIDText, rowIDPlaceHolder, pageSize, firstRowID, lastRowID, oc)
        {
        }

        protected override DataTable ExecuteDatabaseQuery(string sql)
        {
            return BackupHelper.ExecuteQuery(sql, Canceller);
        }
    }

    public class RestoreDBPageEnumerator<T> : SingleDBPageEnumerator<T> where T : IDBData, new()
    {
        public RestoreDBPageEnumerator(string sqlQuery, string rowIDText) :
            base(sqlQuery, rowIDText, 5000, new Common.Threading.OperationCanceller())
        {
        }

        protected override DataTable ExecuteDatabaseQuery(string sql)
        {
            // The restore database is opened for reading and disposed again for every page.
            using (var sd = Restore.RestoreDatabase.OpenForRead())
            {
                return sd.ExecuteQuery(sql);
            }
        }
    }
}
