/*
 * Holds one backup status snapshot, filled by BackupStatus.GetBackupStatus from the
 * BackupStatusQuery row and the forecast row. Each Bytes/Count pair describes one category of
 * ProtectedFiles rows and comes from the same CASE condition. Bytes are Int64 and counts are
 * Int32.
 */
using System;

namespace SOLROTIA.Database.Backup.Status
{
    public class ClientBackupStatusData
    {
        /// <summary>
        /// Covers live files (FileStateID 1) except process states 4 and 5, which are reported as
        /// NoSpace and UnableToProcess instead.
        /// </summary>
        public Int64 TotalPrincipleBytes { get; set; }
        public Int32 TotalPrincipleCount { get; set; }

        public Int64 ProtectedBytes { get; set; }
        public Int32 ProtectedCount { get; set; }
        public Int64 DeletedBytes { get; set; }
        public Int32 DeletedCount { get; set; }
        public Int64 ModifiedBytes { get; set; }
        public Int32 ModifiedCount { get; set; }
        public Int64 DecayedBytes { get; set; }
        public Int32 DecayedCount { get; set; }
        public Int64 PendingBackupBytes { get; set; }
        public Int32 PendingBackupCount { get; set; }
        public Int64 PendingTransferBytes { get; set; }
        public Int32 PendingTransferCount { get; set; }
        public Int64 PendingRepairBytes { get; set; }
        public Int32 PendingRepairCount { get; set; }
        public Int64 PendingRepairTransferBytes { get; set; }
        public Int32 PendingRepairTransferCount { get; set; }
        public Int64 ExcludedBytes { get; set; }
        public Int32 ExcludedCount { get; set; }
        public Int64 UnableToProcessBytes { get; set; }
        public Int32 UnableToProcessCount { get; set; }
        public Int64 NoSpaceBytes { get; set; }
        public Int32 NoSpaceCount { get; set; }
        /// <summary>
        /// Whole megabytes, already scaled by each file's source and erasure counts.
        /// </summary>
        public Int32 ForcastNeededMB { get; set; }
    }
}
