/*
 * Opens the backup database's connection with the frags database attached to it, holding both
 * databases' locks until disposed.
 */
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup;


namespace SOLROTIA.Database.Backup
{
    public class BackupJoinFragsDatabase
        : BaseJoinedDatabase
    {
        public BackupJoinFragsDatabase(OperationCanceller canceller)
            : base(BackupDatabase.GetJoinData(), FragsDatabase.GetJoinData(), canceller)
        {

        }
    }
}
