/*
 * Enumerates the rows of a SQL query in pages. It puts a row-ID range in place of a placeholder in
 * the query text and turns each returned row into a T. MoveNext drains the current page, then
 * fetches the next range until NextRowID passes LastRowID, skipping ranges that return no rows.
 * Subclasses choose where the SQL runs through ExecuteDatabaseQuery. NextRowID and
 * CurrentFirstRowID advance only after a page has been read, and a pending cancellation ends
 * enumeration at the next check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Paging
{
    public abstract class DBPageEnumeratorType2<T> : BasePageEnumerator<T>
        where T : IDBData, new()
    {
        #region Fields

        #region GetNextCalledOnce

        /// <summary>
        /// Makes the first MoveNext load a page even when the first row ID is already past
        /// LastRowID.
        /// </summary>
        private bool GetNextCalledOnce;

        #endregion

        #region SQLSelectStatement

        private readonly string SQLSelectStatement = "";

        #endregion

        #region RowIDText

        private readonly string RowIDText = "";

        #endregion

        #region RowIDPlaceHolder

        private readonly string RowIDPlaceHolder = "";

        #endregion

        #region NextRowID

        private int NextRowID = -1;

        #endregion

        #region LastRowID

        private readonly int LastRowID = -1;

        #endregion

        #endregion

        #region Properties

        #region CurrentFirstRowID

        public int CurrentFirstRowID { get; private set; }

        #endregion

        #endregion

        #region ExecuteDatabaseQuery(string sql)

        protected abstract DataTable ExecuteDatabaseQuery(string sql);

        #endregion

        #region Constructor

        public DBPageEnumeratorType2(string sqlQuery, string rowIDText, string rowIDPlaceHolder, int pageSize,
                                     int firstRowID, int lastRowID, OperationCanceller oc) : base(pageSize, oc)
        {
            SQLSelectStatement = sqlQuery;
            RowIDText = rowIDText;
            NextRowID = firstRowID;
            RowIDPlaceHolder = rowIDPlaceHolder;
            LastRowID = lastRowID;
        }

        #endregion

        #region Methods

        #region MoveNext()

        public override bool MoveNext()
        {
            if (IsCancellationPending)
            {
                return false;
            }

            // The first call fetches the range that starts at firstRowID. GetNextList sets the
            // flag, so later calls go straight to the cached page.
            if (!GetNextCalledOnce)
            {
                TCache = GetNextList();
                TCacheEnum = TCache.GetEnumerator();
            }

            if (TCacheEnum.MoveNext())
            {
                return true;
            }

            // Ranges that return no rows are skipped. With firstRowID 1, page size 100 and
            // LastRowID 350, a gap covering rows 101 to 200 just leads on to the query for 201 to
            // 300.
            while (NextRowID <= LastRowID)
            {
                if (IsCancellationPending)
                {
                    return false;
                }

                TCache = GetNextList();
                TCacheEnum = TCache.GetEnumerator();
                if (TCacheEnum.MoveNext())
                {
                    return true;
                }
            }

            // reached end of list
            return false;
        }

        #endregion

        #region Reset()

        public override void Reset()
        {
            NextRowID = 0; // restart at the beggining
        }

        #endregion

        #region Dispose()

        public override void Dispose()
        {
        }

        #endregion

        #region GetNextList()

        private List<T> GetNextList()
        {
            var list = new List<T>();
            GetNextCalledOnce = true;

            // Builds a half-open range. With RowIDText RowID, NextRowID 1 and MaxPageSize 100 the
            // text is " RowID >= 1 AND RowID < 101 ".
            var rowIDCompareString = string.Format(" {0} >= {1} AND {2} < {3} ", RowIDText, NextRowID, RowIDText,
                                                   (NextRowID + MaxPageSize));

            // Replace substitutes every occurrence of the placeholder, so a query that names it
            // twice gets the range twice.
            var sql = SQLSelectStatement.Replace(RowIDPlaceHolder, rowIDCompareString);

            // get the records
            try
            {
                var table = ExecuteDatabaseQuery(sql);

                foreach (var row in table.Select())
                {
                    // On cancellation the rows read so far are kept as the page; the next MoveNext
                    // sees the pending cancellation and returns false.
                    if (IsCancellationPending)
                    {
                        break;
                    }

                    var dat = new T();
                    dat.InitializeFromDataRow(row);
                    list.Add(dat);
                }
            }
            catch (SQLiteException ex)
            {
                // A SQLite error is logged and rethrown, so the rows of this range are not
                // silently passed over.
                LANVADEXLogger.Error(LANVADEXLogger.DefaultCategoryID, string.Format("Failure in single database page enumerator type 2.  SQL = {0}", sql), ex);
                throw;
            }

            // get ready for the next time
            CurrentFirstRowID = NextRowID;
            // These fields advance only after a successful read. A thrown SQLite error leaves
            // NextRowID and CurrentFirstRowID at the range that failed.
            NextRowID = NextRowID + MaxPageSize;

            return list;
        }

        #endregion

        #endregion
    }
}
