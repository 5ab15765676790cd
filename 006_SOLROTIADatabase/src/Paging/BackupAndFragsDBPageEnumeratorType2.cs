/*
 * Pages through the rows of a query by ranges of row IDs and runs each page's SQL through
 * BackupAndFragsHelper with the enumerator's canceller. All range and paging logic comes from
 * DBPageEnumeratorType2.
 */
using System.Data;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup;

namespace SOLROTIA.Database.Paging
{
    internal class BackupAndFragsDBPageEnumeratorType2<T> : DBPageEnumeratorType2<T>
        where T : IDBData, new()
    {
        #region Constructor

        /// <summary>
        /// Uses a page width of 100 row IDs when the caller gives none.
        /// </summary>
        public BackupAndFragsDBPageEnumeratorType2(string sqlQuery, string rowIDText, string rowIDPlaceHolder,

                                                   int firstRowID, int lastRowID, OperationCanceller oc)
            : base(sqlQuery, rowIDText, rowIDPlaceHolder, 100, firstRowID, lastRowID, oc)
        {
        }

        public BackupAndFragsDBPageEnumeratorType2(string sqlQuery, string rowIDText, string rowIDPlaceHolder,
                                                   int pageSize, int firstRowID, int lastRowID, OperationCanceller oc)
            : base(sqlQuery, rowIDText, rowIDPlaceHolder, pageSize, firstRowID, lastRowID, oc)
        {
        }

        #endregion

        #region ExecuteDatabaseQuery(string sql)

        /// <summary>
        /// Called by the base once per page, with SQL whose placeholder has already been replaced
        /// by the row-ID range.
        /// </summary>
        protected override DataTable ExecuteDatabaseQuery(string sql)
        {
            return BackupAndFragsHelper.ExecuteQuery(sql, Canceller);
        }

        #endregion
    }
}
