/*
 * Runs one SQL query against the lineage database joined with the backup database. The joined
 * database is opened for this call only and disposed before the table is returned. No empty-SQL
 * check is made here.
 */
using System.Data;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Lineage
{
    public static class LineageAndBackupHelper
    {
        #region ExecuteQuery

        public static DataTable ExecuteQuery(string sql, OperationCanceller canceller)
        {
            DataTable dataTable = null;

            using (LineageJoinBackupDatabase joinDb = new LineageJoinBackupDatabase(canceller))
            {
                dataTable = joinDb.ExecuteQuery(sql);
            }
            return dataTable;
        }

        #endregion
    }
}
