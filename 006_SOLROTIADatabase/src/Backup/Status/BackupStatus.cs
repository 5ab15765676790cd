/*
 * Reads aggregate size and count figures from the ProtectedFiles table through
 * BackupHelper.ExecuteRowQuery, and each query returns a single row. GetTotals sums every row
 * whatever its state. GetBackupStatus runs two queries: BackupStatusQuery splits bytes and counts
 * by FileStateID and ProcessStateID, and ForcastNeededMBQuery estimates the megabytes needed for
 * storage. It copies both rows into one ClientBackupStatusData. Each SUM is wrapped in COALESCE,
 * so an empty table gives zeros instead of NULLs that Convert would reject.
 */
using System;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Backup.Status
{
    public static class BackupStatus
    {
        /// <summary>
        /// Totals cover every ProtectedFiles row, whatever its FileStateID. COUNT(SizeBytes) skips
        /// rows whose SizeBytes is NULL, so TotalCount can be lower than the number of rows.
        /// </summary>
        public static void GetTotals(out Int64 TotalBytes ,out Int32 TotalCount,OperationCanceller canceller)
        {
            // SUM over an empty table yields NULL while COUNT yields 0, so the SUM is wrapped in
            // COALESCE to give 0 when ProtectedFiles has no rows or no sizes.
            var row = BackupHelper.ExecuteRowQuery(@"SELECT COALESCE(SUM(SizeBytes),0) AS TotalBytes, COUNT(SizeBytes) AS TotalCount FROM ProtectedFiles", canceller);

            TotalBytes = Convert.ToInt64(row["TotalBytes"]);
            // Convert.ToInt32 throws OverflowException if the count is above Int32.MaxValue.
            TotalCount = Convert.ToInt32(row["TotalCount"]);

        }

        /// <summary>
        /// Estimates the megabytes needed once each file carries its erasure overhead: size ×
        /// (SourceCount + ErasureCount) / SourceCount, with NULL counts taken as 20 and 30. For a
        /// 2,097,152-byte file with SourceCount 4 and ErasureCount 2: 2,097,152 × 6 / 4.0 =
        /// 3,145,728 bytes, which is 3 MB after dividing by 1024 twice. With the default counts a
        /// file grows by 50/20 = 2.5×. The CAST to float keeps the division from truncating. Only
        /// FileStateID 1 rows, or states 2, 3 and 8 with DecayRating above 0, are counted.
        /// </summary>
        private static string ForcastNeededMBQuery=
@"SELECT COALESCE(SUM( SizeBytes * (SourceCount + ErasureCount) / (CAST(SourceCount AS float))) / 1024/1024,0) 
FROM 
(
	SELECT SizeBytes
	,CASE WHEN SourceCount IS NULL THEN 20 ELSE SourceCount END AS SourceCount 
	,CASE WHEN ErasureCount IS NULL THEN 30 ELSE ErasureCount END AS ErasureCount 
	FROM
ProtectedFiles
	WHERE (FileStateID = 1 OR (FileStateID in (2,3,8) AND DecayRating > 0))
) as sub";

        public static ClientBackupStatusData GetBackupStatus(OperationCanceller canceller)
        {
            var row = BackupHelper.ExecuteRowQuery(BackupStatusQuery, canceller);
            // The forecast query's only column has no alias, so its value is read by ordinal 0
            // below. Convert.ToInt32 rounds the float result to the nearest whole MB.
            var row1 = BackupHelper.ExecuteRowQuery(ForcastNeededMBQuery, canceller);

            return new ClientBackupStatusData()
            {
                TotalPrincipleBytes = Convert.ToInt64(row["TotalPrincipleBytes"]),
                ProtectedBytes = Convert.ToInt64(row["ProtectedBytes"]),
                DeletedBytes = Convert.ToInt64(row["DeletedBytes"]),
                ModifiedBytes = Convert.ToInt64(row["ModifiedBytes"]),
                DecayedBytes = Convert.ToInt64(row["DecayedBytes"]),
                PendingBackupBytes = Convert.ToInt64(row["PendingBackupBytes"]),
                PendingTransferBytes = Convert.ToInt64(row["PendingTransferBytes"]),
                PendingRepairBytes = Convert.ToInt64(row["PendingRepairBytes"]),
                PendingRepairTransferBytes = Convert.ToInt64(row["PendingRepairTransferBytes"]),
                ExcludedBytes = Convert.ToInt64(row["ExcludedBytes"]),
                UnableToProcessBytes = Convert.ToInt64(row["UnableToProcessBytes"]),
                NoSpaceBytes = Convert.ToInt64(row["NoSpaceBytes"]),
                TotalPrincipleCount = Convert.ToInt32(row["TotalPrincipleCount"]),
                ProtectedCount = Convert.ToInt32(row["ProtectedCount"]),
                DeletedCount = Convert.ToInt32(row["DeletedCount"]),
                ModifiedCount = Convert.ToInt32(row["ModifiedCount"]),
                DecayedCount = Convert.ToInt32(row["DecayedCount"]),
                PendingBackupCount = Convert.ToInt32(row["PendingBackupCount"]),
                PendingTransferCount = Convert.ToInt32(row["PendingTransferCount"]),
                PendingRepairCount = Convert.ToInt32(row["PendingRepairCount"]),
                PendingRepairTransferCount = Convert.ToInt32(row["PendingRepairTransferCount"]),
                ExcludedCount = Convert.ToInt32(row["ExcludedCount"]),
                UnableToProcessCount = Convert.ToInt32(row["UnableToProcessCount"]),
                NoSpaceCount = Convert.ToInt32(row["NoSpaceCount"]),
                ForcastNeededMB = Convert.ToInt32(row1[0]),
            };
        }

        /// <summary>
        /// Returns one row of per-category sums in a single pass. The inner query maps each
        /// ProtectedFiles row to a SizeBytes-or-0 value and a 1-or-0 flag for every category, and
        /// the outer SUMs add these up. Live files (FileStateID 1) are split by ProcessStateID into
        /// 1 pending backup, 2 pending transfer, 6 pending repair, 7 pending repair transfer, 4 no
        /// space and 5 unable to process. States 4 and 5 are kept out of the principal and
        /// protected totals. Protected takes live files with DecayRating &gt;= 0. Decayed takes
        /// DecayRating &lt; 0 and also leaves out process states 1 and 2.
        /// </summary>
        private static string BackupStatusQuery =
@"
SELECT 
		COALESCE(SUM(TotalPrincipleBytes),0)	    AS TotalPrincipleBytes,
		COALESCE(SUM(TotalPrincipleCount),0)	    AS TotalPrincipleCount,
		COALESCE(SUM(ProtectedBytes),0)			    AS ProtectedBytes,
		COALESCE(SUM(ProtectedCount),0)			    AS ProtectedCount,
		COALESCE(SUM(DeletedBytes),0)			    AS DeletedBytes,
		COALESCE(SUM(DeletedCount),0)			    AS DeletedCount,
		COALESCE(SUM(ModifiedBytes),0)			    AS ModifiedBytes,
		COALESCE(SUM(ModifiedCount),0)			    AS ModifiedCount,
		COALESCE(SUM(DecayedBytes),0)			    AS DecayedBytes,
		COALESCE(SUM(DecayedCount),0)			    AS DecayedCount,
		COALESCE(SUM(PendingBackupBytes),0)		    AS PendingBackupBytes,
		COALESCE(SUM(PendingBackupCount),0)		    AS PendingBackupCount,
		COALESCE(SUM(PendingTransferBytes),0)	    AS PendingTransferBytes,
		COALESCE(SUM(PendingTransferCount),0)	    AS PendingTransferCount,
		COALESCE(SUM(PendingRepairBytes),0)		    AS PendingRepairBytes,
		COALESCE(SUM(PendingRepairCount),0)		    AS PendingRepairCount,
		COALESCE(SUM(PendingRepairTransferBytes),0)	AS PendingRepairTransferBytes,
		COALESCE(SUM(PendingRepairTransferCount),0)	AS PendingRepairTransferCount,
		COALESCE(SUM(ExcludedBytes),0)			    AS ExcludedBytes,
		COALESCE(SUM(ExcludedCount),0)			    AS ExcludedCount,
		COALESCE(SUM(UnableToProcessBytes),0)	    AS UnableToProcessBytes,
		COALESCE(SUM(UnableToProcessCount),0)	    AS UnableToProcessCount,
		COALESCE(SUM(NoSpaceBytes),0)			    AS NoSpaceBytes,
		COALESCE(SUM(NoSpaceCount),0)			    AS NoSpaceCount
		
	FROM
	(
		SELECT 
		CASE WHEN FileStateID = 1 AND ProcessStateID NOT IN (4,5) THEN SizeBytes END AS TotalPrincipleBytes,
		CASE WHEN FileStateID = 1 AND ProcessStateID NOT IN (4,5) THEN 1 ELSE 0 END AS TotalPrincipleCount,

		CASE WHEN FileStateID = 1 AND DecayRating >= 0 AND ProcessStateID NOT IN (4,5) THEN SizeBytes ELSE 0 END AS ProtectedBytes,
		CASE WHEN FileStateID = 1 AND DecayRating >= 0 AND ProcessStateID NOT IN (4,5) THEN 1 ELSE 0 END AS ProtectedCount,
		CASE WHEN FileStateID = 1 AND DecayRating < 0 AND ProcessStateID NOT IN (1,2,4,5) THEN SizeBytes ELSE 0 END AS DecayedBytes,
		CASE WHEN FileStateID = 1 AND DecayRating < 0 AND ProcessStateID NOT IN (1,2,4,5) THEN 1 ELSE 0 END AS DecayedCount,

		CASE WHEN FileStateID = 1 AND ProcessStateID = 1 THEN SizeBytes ELSE 0 END AS PendingBackupBytes,
		CASE WHEN FileStateID = 1 AND ProcessStateID = 1 THEN 1 ELSE 0 END AS PendingBackupCount,

		CASE WHEN FileStateID = 1 AND ProcessStateID = 2 THEN SizeBytes ELSE 0 END AS PendingTransferBytes,
		CASE WHEN FileStateID = 1 AND ProcessStateID = 2 THEN 1 ELSE 0 END AS PendingTransferCount,

		CASE WHEN FileStateID = 1 AND ProcessStateID = 6 THEN SizeBytes ELSE 0 END AS PendingRepairBytes,
		CASE WHEN FileStateID = 1 AND ProcessStateID = 6 THEN 1 ELSE 0 END AS PendingRepairCount,

		CASE WHEN FileStateID = 1 AND ProcessStateID = 7 THEN SizeBytes ELSE 0 END AS PendingRepairTransferBytes,
		CASE WHEN FileStateID = 1 AND ProcessStateID = 7 THEN 1 ELSE 0 END AS PendingRepairTransferCount,

		CASE WHEN FileStateID = 2 THEN SizeBytes ELSE 0 END AS DeletedBytes,
		CASE WHEN FileStateID = 2 THEN 1 ELSE 0 END AS DeletedCount,
		CASE WHEN FileStateID = 3 THEN SizeBytes ELSE 0 END AS ModifiedBytes,
		CASE WHEN FileStateID = 3 THEN 1 ELSE 0 END AS ModifiedCount,
		CASE WHEN FileStateID = 5 THEN SizeBytes ELSE 0 END AS InactiveBytes,
		CASE WHEN FileStateID = 5 THEN 1 ELSE 0 END AS InactiveCount,
		CASE WHEN FileStateID = 8 THEN SizeBytes ELSE 0 END AS ExcludedBytes,
		CASE WHEN FileStateID = 8 THEN 1 ELSE 0 END AS ExcludedCount,


		CASE WHEN ProcessStateID = 5 AND FileStateID = 1 THEN SizeBytes ELSE 0 END AS UnableToProcessBytes,
		CASE WHEN ProcessStateID = 5 AND FileStateID = 1 THEN 1 ELSE 0 END AS UnableToProcessCount,

		CASE WHEN ProcessStateID = 4 AND FileStateID = 1 THEN SizeBytes ELSE 0 END AS NoSpaceBytes,
		CASE WHEN ProcessStateID = 4 AND FileStateID = 1 THEN 1 ELSE 0 END AS NoSpaceCount
		FROM ProtectedFiles
)";

      

    }
}
