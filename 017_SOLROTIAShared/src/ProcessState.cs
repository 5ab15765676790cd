namespace SOLROTIA.Shared
{
    //Numbers influence the order in which a file is processed
    public enum ProcessState : byte
    {
        /// <summary>
        /// Start state for primary backups
        /// </summary>
        PendingBackup = 1,

        /// <summary>
        /// Backup has been complete, but the backup content is still "in" the user's machine
        /// </summary>
        PendingTransfer = 2,

        /// <summary>
        /// Process for the file in question has been completed
        /// </summary>
        ProcessComplete = 3,

        /// <summary>
        /// Returned when a target machine does not have sufficient storage space
        /// for the upload
        /// </summary>
        InsufficientSpace = 4,

        /// <summary>
        /// Returned when the file can't be processed for unknown reasons
        /// </summary>
        UnableToProcess = 5,

        /// <summary>
        /// Start state for repairing, will be assigned by Client when it requests chunks that it needs
        /// </summary>
        PendingRepair = 6,

        /// <summary>
        /// Set by Spool Host when it receives and acknowledges batch details
        /// </summary>
        PendingRepairTransfer = 7
    }
}
