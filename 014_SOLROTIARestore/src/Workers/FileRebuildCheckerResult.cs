/*
 * Result of the readiness check, carrying the file record when ready.
 */
using SOLROTIA.Database.Record;

namespace SOLROTIA.Restore.Workers
{
    class FileRebuildCheckerResult : RestoreWorkResult
    {
        public RestoreFiles FileReadyToBeRebuilt { get; set; }
    }
}
