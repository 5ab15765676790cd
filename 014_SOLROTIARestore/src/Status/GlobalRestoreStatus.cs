/*
 * Milestones of a restore, numbered upward from one, from the app starting to finished file
 * assembly.
 */
namespace SOLROTIA.Restore.Status
{
    internal enum GlobalRestoreStatus
    {
        AppStarted = 1,
        CandidateSelected = 2,
        DBCreated = 3,
        StorageTargetsTableInitialized = 4,
        RestoreFilesTableInitialized = 5,
        TransferStarted = 6,
        TransferComplete = 7,
        FileAssemblyComplete = 8
    }
}
