using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Lineage
{
    /// <summary>
    /// Lineage database joined with the backup database
    /// </summary>
    public class LineageJoinBackupDatabase : BaseJoinedDatabase
    {
        /// <summary>
        /// Joins the lineage database with the backup database through their GetJoinData results.
        /// </summary>
        public LineageJoinBackupDatabase(OperationCanceller canceller)
            : base(LineageDatabase.GetJoinData(), BackupDatabase.GetJoinData(), canceller)
        {
        }
    }
}
