using System;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    /// <summary>
    /// Runs SQLite's integrity check on the Backup and Frags databases once a day; a corrupt one is
    /// thrown as CorruptClientDatabaseException, which the worker reports to the engine.
    /// </summary>
    public class VerifyLocalDatabaseIntegrity : IntervalTask
    {
        public VerifyLocalDatabaseIntegrity(OperationCanceller oc)
            : base(oc, TimeSpan.FromDays(1))
        {
        }

        protected override bool RunOnce()
        {
            if (DatabaseIntegrityChecker.IsBackupDBCorrupt())
                throw new CorruptClientDatabaseException(typeof(BackupDatabase));
            if (DatabaseIntegrityChecker.IsFragsDBCorrupt())
                throw new CorruptClientDatabaseException(typeof(FragsDatabase));
            return true;
        }
    }
}
