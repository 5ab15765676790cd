namespace SOLROTIA.Database.Backup
{
    using SOLROTIA.Common.Threading;

    using System.Data;

    /// <summary>
    /// Class to help with backup and frags database tasks
    /// </summary>
    public static class BackupAndFragsHelper
    {
        /// <summary>
        /// Executes a raw query directly on the backup or frags database
        /// </summary>
        /// <param name="sql">SQLite compatible query to execute.</param>
        /// <param name="canceller">Operation canceller instance</param>
        /// <returns>DataTable containing query result.</returns>
        public static DataTable ExecuteQuery(string sql, OperationCanceller canceller)
        {
            // The table is returned after the database instance is disposed, so the caller
            // receives query data but never an open connection.
            DataTable dt = null;
            using (var db = new BackupJoinFragsDatabase(canceller))
            {
                dt = db.ExecuteQuery(sql);
            }

            return dt;
        }
    }
}
