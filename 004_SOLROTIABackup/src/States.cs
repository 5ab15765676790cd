namespace SOLROTIA.Backup
{
    /// <summary>
    /// 004's names for the process states, pointed at 017's members by meaning (the numbers the
    /// strategist's SQL picks are 017's: 1, 4 and 5 wait for backup, 3 and 6 for repair).
    /// </summary>
    internal static class ProcessState
    {
        public const Shared.ProcessState New = Shared.ProcessState.PendingBackup;
        public const Shared.ProcessState ErrDiskFull = Shared.ProcessState.InsufficientSpace;
        public const Shared.ProcessState ErrorProcessing = Shared.ProcessState.UnableToProcess;
        public const Shared.ProcessState Skip = Shared.ProcessState.UnableToProcess;
        /// <summary>A first backup packed into outgoing, waiting to be sent.</summary>
        public const Shared.ProcessState CompleteBackup = Shared.ProcessState.PendingTransfer;
        public const Shared.ProcessState DataPending = Shared.ProcessState.PendingTransfer;
        /// <summary>A decayed file picked for repair, before its contents are read again.</summary>
        public const Shared.ProcessState WaitingToBackupNotAquired = Shared.ProcessState.PendingRepair;
        /// <summary>A file whose frags were sent before (repair from here).</summary>
        public const Shared.ProcessState Uploaded = Shared.ProcessState.ProcessComplete;
        /// <summary>A repair packed into outgoing, waiting to be sent.</summary>
        public const Shared.ProcessState Completed = Shared.ProcessState.PendingRepairTransfer;
        public const Shared.ProcessState RepairDataPending = Shared.ProcessState.PendingRepairTransfer;
    }

    /// <summary>
    /// 004's names for the file states, pointed at 017's members by meaning.
    /// </summary>
    internal static class FileState
    {
        /// <summary>A file in the backup set with nothing wrong known about it.</summary>
        public const Shared.FileState Unknown = Shared.FileState.Principle;
        /// <summary>The set the excluded-file monitor checks against the current exclusions.</summary>
        public const Shared.FileState NotToBeProtected = Shared.FileState.Principle;
        /// <summary>Gone (or empty) since it was scanned.</summary>
        public const Shared.FileState Absent = Shared.FileState.Deleted;
        public const Shared.FileState Deleted = Shared.FileState.Deleted;
        public const Shared.FileState AvlModified = Shared.FileState.Modified;
        public const Shared.FileState Modified = Shared.FileState.Modified;
        public const Shared.FileState Excluded = Shared.FileState.Excluded;
    }
}
