namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// What the account allows this machine to do, as AccountStatusRuleEngine decides it from the
    /// account status.
    /// </summary>
    public class ClientFeatureStatus
    {
        public ClientFeatureStatus(bool backupNewFiles, bool maintainBackup, bool viewServer)
        {
            BackupNewFiles = backupNewFiles;
            MaintainBackup = maintainBackup;
            ViewServer = viewServer;
        }

        public bool BackupNewFiles { get; private set; }

        public bool MaintainBackup { get; private set; }

        public bool ViewServer { get; private set; }
    }
}
