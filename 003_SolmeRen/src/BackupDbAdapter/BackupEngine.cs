using System.Collections.Generic;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Shared;

namespace SOLROTIA.BackupDbAdapter.Adapters
{
    /// <summary>
    /// The client's view of the backup database.
    /// </summary>
    public class BackupEngine
    {
        private static readonly BackupEngine _instance = new BackupEngine();

        public static BackupEngine Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The files that cannot be backed up: those counted as unprotectable (no room for them).
        /// </summary>
        public IEnumerable<string> GetPathsNotAbleToBackup()
        {
            return ClientSourceFilesList.GetFilesByProcessState(new[] { ProcessState.InsufficientSpace }, null);
        }
    }
}
