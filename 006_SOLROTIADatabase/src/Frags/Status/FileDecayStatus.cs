/*
 * Summarizes protected files into decay bands with one aggregate query, counting files and summing
 * SizeBytes for each band. Only ProtectedFiles rows with FileStateID 1 and ProcessStateID 3, 6 or
 * 7 are included. GetFileDecayStatus runs the query through BackupHelper.ExecuteRowQuery and
 * copies the single result row into a ClientFileDecayStatusData.
 */
using System;
using System.Data;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Database.Frags.Status
{
	public static class FileDecayStatus
	{
		/// <summary>
		/// Each row falls in exactly one band: NULL or negative goes to Decayed, 0–33 to
		/// Rating0to33, 34–66 to Rating34to67, and 67 or more to Rating68to100. For example, a
		/// rating of 50 adds 1 to Rating34to67 and its SizeBytes to Rating34to67Bytes. COALESCE
		/// turns the empty-set SUM from NULL into 0, so the Convert calls below receive numbers.
		/// </summary>
		private static readonly string FileDecayStatusQuery = "SELECT " +
		                                            "\r\n\t" + "COALESCE(SUM(Decayed), 0)\t\t\tAS DecayedCount," +
		                                            "\r\n\t" + "COALESCE(SUM(Rating0to33), 0)\t\tAS Rating0to33Count," +
		                                            "\r\n\t" + "COALESCE(SUM(Rating34to67), 0)\t\tAS Rating34to67Count," +
		                                            "\r\n\t" + "COALESCE(SUM(Rating68to100), 0)\t\tAS Rating68to100Count," +
		                                            "\r\n\t" + "COALESCE(SUM(DecayedBytes), 0)\t\tAS DecayedBytes," +
		                                            "\r\n\t" + "COALESCE(SUM(Rating0to33Bytes), 0)\tAS Rating0to33Bytes," +
		                                            "\r\n\t" + "COALESCE(SUM(Rating34to67Bytes), 0)\tAS Rating34to67Bytes," +
		                                            "\r\n\t" + "COALESCE(SUM(Rating68to100Bytes), 0) AS Rating68to100Bytes" + "\r\n\t" +
		                                             @"
FROM
(
	SELECT  
	CASE WHEN DecayRating IS NULL OR DecayRating < 0 THEN 1 ELSE 0 END AS Decayed,
	CASE WHEN DecayRating >= 0 AND DecayRating < 34 THEN 1 ELSE 0 END AS Rating0to33,
	CASE WHEN DecayRating >= 34 AND DecayRating < 67 THEN 1 ELSE 0 END AS Rating34to67,
	CASE WHEN DecayRating >= 67	THEN 1 ELSE 0 END AS Rating68to100,		
	CASE WHEN DecayRating IS NULL OR DecayRating < 0 THEN SizeBytes ELSE 0 END AS DecayedBytes,
	CASE WHEN DecayRating >= 0 AND DecayRating < 34 THEN SizeBytes ELSE 0 END AS Rating0to33Bytes,
	CASE WHEN DecayRating >= 34 AND DecayRating < 67 THEN SizeBytes ELSE 0 END AS Rating34to67Bytes,
	CASE WHEN DecayRating >= 67 THEN SizeBytes ELSE 0 END AS Rating68to100Bytes
	FROM ProtectedFiles 
	WHERE FileStateID = 1 AND ProcessStateID IN (3,6,7)
)";

		public static ClientFileDecayStatusData GetFileDecayStatus(OperationCanceller canceller)
		{
			// An aggregate without GROUP BY yields one row even when no file matches, so every
			// field is 0 in that case.
			DataRow dataRow = BackupHelper.ExecuteRowQuery(FileDecayStatusQuery, canceller);

			return new ClientFileDecayStatusData
			{
				DecayedCount = Convert.ToInt32(dataRow["DecayedCount"]),
				Rating0to33Count = Convert.ToInt32(dataRow["Rating0to33Count"]),
				Rating34to67Count = Convert.ToInt32(dataRow["Rating34to67Count"]),
				Rating68to100Count = Convert.ToInt32(dataRow["Rating68to100Count"]),
				DecayedBytes = Convert.ToInt64(dataRow["DecayedBytes"]),
				Rating0to33Bytes = Convert.ToInt64(dataRow["Rating0to33Bytes"]),
				Rating34to67Bytes = Convert.ToInt64(dataRow["Rating34to67Bytes"]),
				Rating68to100Bytes = Convert.ToInt64(dataRow["Rating68to100Bytes"])
			};
		}

	}
}
