/*
 * Computes per-file reliability ratings from frag counts. Each chunk of a file scores ((frags
 * present - SourceCount) * 100) / ErasureCount. A file's rating is its lowest chunk score, or -1
 * when fewer chunks have frags than SplitCount. SelectRatings reads these ratings in one query
 * joining ProtectedFiles to the frags table. UpdateReliabilityRating recomputes ratings from the
 * frags database, then writes only the changed ones to ProtectedFiles through a separate backup
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Frags.ReliabilityRating
{
    public static class ReliabilityRatingHelper
    {
        public static List<ReliabilityData> SelectRatings(IEnumerable<Guid> sourceFileGuids, OperationCanceller canceller)
        {
            List<ReliabilityData> listItems = new List<ReliabilityData>();

            string fileGUIDString = QueryBuilder.GetCommaSeparatedStringList(sourceFileGuids);

            // Example with SourceCount 4 and ErasureCount 2: a chunk with 6 frags scores 100, with
            // 5 frags 50, with 4 frags 0, and with 3 frags -50, using integer division on integer
            // columns. Because of the LEFT OUTER JOIN, a file with no frags forms one group with a
            // NULL ChunkID. COUNT(CHUNKID) is then 0, so the file rates -1 whenever SplitCount is
            // positive.
            string sqlCommand = string.Format(@"
SELECT
StorageName, ProcessStateID,
CASE WHEN COUNT(CHUNKID) < SplitCount THEN -1 ELSE MIN(ChunkDecayRating) END AS Rating
FROM 
(
    SELECT 
            ((Count(f.FragID) - pfr.SourceCount) * 100) / pfr.ErasureCount AS ChunkDecayRating,
            f.ChunkID AS ChunkID, 
            pfr.SplitCount AS SplitCount,
            pfr.StorageName ,
            pfr.ProcessStateID            
            FROM ProtectedFiles pfr
            LEFT OUTER JOIN FragDB.Frags f ON f.Name = pfr.StorageName
            WHERE pfr.StorageName in ({0})
            GROUP BY pfr.storageName,  f.ChunkID
) GROUP BY StorageName", fileGUIDString);

            // The query names FragDB.Frags, so it must run on a connection where the frags
            // database is attached as FragDB.
            DataTable results = Backup.BackupAndFragsHelper.ExecuteQuery(sqlCommand, canceller);

            foreach (DataRow row in results.Select())
            {
                listItems.Add(new ReliabilityData
                {
                    StorageName = new Guid(row["StorageName"].ToString()),
                    ReliabilityRating = Convert.ToInt32(row["Rating"]),
                    ProcessStateID = Convert.ToInt32(row["ProcessStateID"])
                });
            }
            return listItems;
        }

        /// <summary>
        /// Work happens in two passes. After cancellation no further rows are read, but ratings
        /// already computed are still written.
        /// </summary>
        public static void UpdateReliabilityRating(List<RowRRDataDTO> idsToCalculate, OperationCanceller canceller)
        {
            if (idsToCalculate.Count > 0)
            {
                // Placeholders are filled in order with SplitCount, SourceCount, ErasureCount and
                // the storage name, formatted straight into the SQL text.
                string cmdText = @"SELECT 
CASE WHEN COUNT(CHUNKID) < {0} THEN -1 ELSE MIN(ChunkDecayRating) END AS NewRating
FROM 
(
    SELECT 
            ((Count(FragID) - {1}) * 100) / {2} AS ChunkDecayRating,
            ChunkID 
                             
            FROM Frags WHERE Name = '{3}'
            GROUP BY ChunkID
)
";
                var updated = new List<FileIDAndRating>();
                DataRow dataRow;
                int newRating;

                // The read connection is closed before the backup database is opened for writing,
                // so the two passes never hold both connections.
                using (FragsDatabase fragDB = FragsDatabase.OpenForRead(canceller))
                {
                    foreach (var row in idsToCalculate)
                    {
                        if (canceller.IsCancellationPending)
                            break;

                        // Single quotes are doubled so the name fits inside the quoted '{3}'
                        // literal.
                        string storageName = string.Format("{0}", row.StorageName).Replace("'", "''");
                        dataRow = fragDB.ExecuteRowQuery(string.Format(cmdText, row.SplitCount, row.SourceCount, row.ErasureCount, storageName));
                        if (dataRow != null)
                        {
                            // When a name has no frags, the outer aggregate still yields one row;
                            // with SplitCount 0, COUNT is not below it and MIN over nothing gives
                            // NULL, which maps to -1 here.
                            newRating = dataRow["NewRating"] == DBNull.Value ? -1 : Convert.ToInt32(dataRow["NewRating"]);

                            // Only differing ratings are queued. Math.Max clamps any negative
                            // score, such as -50, to -1.
                            if (row.ReliabilityRating != newRating)
                                updated.Add(new FileIDAndRating(row.ID, Math.Max(newRating, -1)));
                        }            
                    }
                }

                int result;

                using (BackupDatabase backupDB = BackupDatabase.OpenForWrite(canceller))
                {
                    foreach (var updateRow in updated)
                    {
                        try
                        {
                            // A result of 0 means no ProtectedFiles row had that ID; this is
                            // logged and the loop continues.
                            result = backupDB.ExecuteNonQuery(string.Format("Update ProtectedFiles SET DecayRating = {0}, DecayRatingModifiedDate = DATETIME('now', 'localtime') WHERE ID = {1}", updateRow.Rating, updateRow.FileID));
                            if (result == 0)
                                LANVADEXLogger.Warn(LogKey.Client_ReliabilityRatings, string.Format("Unable to update Reliability Rating - {0}, newRating - {1}", updateRow.FileID, updateRow.Rating));
                        }
                        catch (SQLiteException ex)
                        {
                            LANVADEXLogger.Error(LogKey.Client_ReliabilityRatings,
                                string.Format("Unable to update Reliability Rating - {0}, newRating - {1}", updateRow.FileID, updateRow.Rating), ex);

                            // Busy or ReadOnly stops all remaining updates; any other SQLite error
                            // skips only this row.
                            if (ex.ResultCode == SQLiteErrorCode.Busy ||
                                ex.ResultCode == SQLiteErrorCode.ReadOnly)
                                break;
                        }

                    }
                }

            }
        }

        /// <summary>
        /// Pairs a ProtectedFiles ID with its recomputed, clamped rating for the write pass.
        /// </summary>
        struct FileIDAndRating
        {
            public int FileID;
            public int Rating;
            public FileIDAndRating(int fileID, int rating) { FileID = fileID; Rating = rating; }
        }

    }
}
