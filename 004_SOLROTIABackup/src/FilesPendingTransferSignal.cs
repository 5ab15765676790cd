/*
 * Holds one process-wide flag that any code in the assembly can read or set.
 */
namespace SOLROTIA.Backup
{
    internal static class FilesPendingTransferSignal
    {
        public static bool IsBackupWorking { get; set; }
    }
}
