/*
 * Reads and clears chunk restore state held in the restore database, mostly by joining
 * RestoreFiles to Chunks and filtering on ChunkRestoreStatus codes 3 to 6 and on ReceivedFrags
 * measured against SourceCount. Results come back in three forms: lazily built ChunkDescription
 * sequences (StorageName GUID plus ChunkID), eagerly built ChunkRecord lists made from full joined
 * rows, and scalar counts or 0-to-1 progress ratios. Each query is built with string.Format and
 * run through RestoreDBHelper, or through a RestoreDatabase opened for read. DeleteAllRows opens
 * the database for write instead. The class keeps no state, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.Database.Schema;
using SOLROTIA.Database.Restore.Schema;

namespace SOLROTIA.Database.Restore.List
{
    public static class ChunkList
    {
        /// <summary>
        /// Returns a List of all chunks that have not been reassembled
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<ChunkDescription> GetAllNotRebuiltChunks()
        {
            ChunksSchema chunkSchema = new ChunksSchema();
            // Status values are put into the SQL text by string.Format, so the filter is fixed
            // text. Only StorageName and ChunkID are selected because
            // GetChunkDescriptionListFromTable reads just those two columns.
            string select = string.Format("SELECT StorageName, ChunkID FROM RestoreFiles rf INNER JOIN Chunks c ON rf.ID = c.RestoreFileID WHERE ChunkRestoreStatus not in ({0}, {1}, {2}, {3})",
                3, 4, 5, 6);
            DataTable dt = RestoreDBHelper.ExecuteQuery(select);
            return GetChunkDescriptionListFromTable(dt);
        }

        /// <summary>
        /// Returns a List of all chunks that have not been reassembled but have received enough fragments to be
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<ChunkDescription> GetAllNotRebuiltButCouldBeChunks()
        {
            ChunksSchema chunkSchema = new ChunksSchema();
            // A chunk qualifies once ReceivedFrags reaches SourceCount. For example, with
            // SourceCount 4, a chunk with 4 or more fragments is returned and one with 3 is not.
            string select = string.Format("SELECT StorageName, ChunkID FROM RestoreFiles rf INNER JOIN Chunks c ON rf.ID = c.RestoreFileID WHERE ChunkRestoreStatus not in ({0}, {1}, {2}, {3}) AND c.ReceivedFrags >= SourceCount",
                3, 4, 5, 6);
            DataTable dt = RestoreDBHelper.ExecuteQuery(select);
            return GetChunkDescriptionListFromTable(dt);
        }

        /// <summary>
        /// Returns a List of all chunks that have not been reassembled and still need fragments
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<ChunkDescription> GetAllNeedFrags()
        {
            ChunksSchema chunkSchema = new ChunksSchema();
            // The bound is SourceCount + 2. For example, with SourceCount 4, chunks holding 0 to 5
            // fragments are returned and a chunk with 6 is left out.
            string select = string.Format("SELECT StorageName, ChunkID FROM RestoreFiles rf INNER JOIN Chunks c ON rf.ID = c.RestoreFileID WHERE ChunkRestoreStatus not in ({0}, {1}, {2}, {3}) AND c.ReceivedFrags < SourceCount + 2",
                3, 4, 5, 6);
            DataTable dt = RestoreDBHelper.ExecuteQuery(select);
            return GetChunkDescriptionListFromTable(dt);
        }

        /// <summary>
        /// Returns a List of all chunks that have been reassembled or already exist
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<ChunkDescription> GetAllRebuiltOrExistChunks()
        {
            List<string> columns = new List<string> { };
            RestoreFilesSchema ColIDs = new RestoreFilesSchema();
            string select = string.Format("SELECT StorageName, ChunkID FROM RestoreFiles rf INNER JOIN Chunks c ON rf.ID = c.RestoreFileID WHERE ChunkRestoreStatus in ({0}, {1}, {2})",
                3, 4, 5);
            DataTable dt = RestoreDBHelper.ExecuteQuery(select);
            return GetChunkDescriptionListFromTable(dt);
        }

        public static int RowCount()
        {
            return RestoreDBHelper.RowCount(new ChunksSchema());
        }

        /// <summary>
        /// Gets how many chunks have been rebuilt
        /// </summary>
        /// <returns>Count of how many chunks have been rebuilt</returns>
        public static int GetRebuiltCount()
        {
            ChunksSchema schema = new ChunksSchema();
            string select = string.Format("SELECT COUNT(ChunkRecordID) FROM {0} WHERE ChunkRestoreStatus = {1} OR ChunkRestoreStatus = {2}",
                schema.TableName, 3, 4);

            // The (int) cast unboxes the scalar, so the query result must come back as a boxed
            // int.
            return (int)RestoreDBHelper.ExecuteScalar(select);
        }

        /// <summary>
        /// Gets how many chunks did not already exist
        /// </summary>
        /// <returns>Count of how many chunks did not already exist</returns>
        public static int GetNeededCount()
        {
            ChunksSchema schema = new ChunksSchema();
            string select = string.Format("SELECT COUNT(ChunkRecordID) FROM {0} WHERE ChunkRestoreStatus <>  {1}",
                schema.TableName, 5);

            return (int)RestoreDBHelper.ExecuteScalar(select);
        }
    
         /// <summary>
        /// Gets how many chunks have been transferred
        /// </summary>
        /// <returns>Count of how many chunks have been transferred</returns>
        public static int GetTransferredCount()
        {
            ChunksSchema schema = new ChunksSchema();
            // Because of the OR, a row counts either for having status 3, 4 or 6, or for reaching
            // SourceCount + 2 fragments whatever its status. A chunk meeting both conditions is
            // still counted once.
            string select = string.Format("SELECT COUNT(ChunkRecordID) FROM RestoreFiles join Chunks on RestoreFiles.[Id] = Chunks.RestoreFileID WHERE ChunkRestoreStatus in ({0}, {1}, {2}) OR Chunks.ReceivedFrags >= SourceCount + 2",
                3, 4, 6);
            return (int)RestoreDBHelper.ExecuteScalar(select);
        }

        public static int GetStillTransferringCount()
        {
            ChunksSchema schema = new ChunksSchema();
            // The fragment bound here is SourceCount + 1. For example, with SourceCount 4, only
            // chunks with 0 to 4 fragments are counted.
            string select = string.Format("SELECT COUNT(ChunkRecordID) FROM RestoreFiles join Chunks on RestoreFiles.[Id] = Chunks.RestoreFileID WHERE ChunkRestoreStatus not in ({0}, {1}, {2}, {3}) AND Chunks.ReceivedFrags < SourceCount + 1",
                  3, 4, 5, 6);
            return (int)RestoreDBHelper.ExecuteScalar(select);
        }

        /// <summary>
        /// Gets how many chunks already existed and therefore did not have to be requested from any other shard
        /// </summary>
        /// <returns>Count of how many chunks already existed</returns>
        public static int GetAlreadyExistsCount()
        {
            ChunksSchema schema = new ChunksSchema();
            string select = string.Format("SELECT COUNT(ChunkRecordID) FROM {0} WHERE ChunkRestoreStatus = {1}",
                schema.TableName, 5);
            return (int)RestoreDBHelper.ExecuteScalar(select);
        }

        public static double GetTransferProgress()
        {
            // Each chunk needs SourceCount * FragSizeBytes bytes, or SizeBytes / SplitCount when
            // FragSizeBytes is not positive. Downloaded is capped at Needed once ReceivedFrags
            // exceeds SourceCount or the status is 3 to 6. For example, SourceCount 4 and
            // FragSizeBytes 1000 give Needed 4000: 2 fragments give 2000, and 5 fragments give
            // 4000. COALESCE turns a NULL ratio, such as when there are no rows, into 0.
            string query = @"SELECT COALESCE( SUM(Downloaded)/ CAST(SUM(Needed) AS float),0)
FROM
( 
       SELECT
       CASE WHEN FragSizeBytes > 0 THEN SourceCount * FragSizeBytes ELSE SizeBytes / CAST(SplitCount AS float) END AS Needed,      
       CASE 
            WHEN (c.ReceivedFrags > SourceCount OR ChunkRestoreStatus in (3,4,5,6))  AND FragSizeBytes > 0 THEN SourceCount * FragSizeBytes
            WHEN (c.ReceivedFrags > SourceCount OR ChunkRestoreStatus in (3,4,5,6))  AND FragSizeBytes <= 0 THEN SizeBytes / CAST(SplitCount AS float) 
            ELSE c.ReceivedFrags * FragSizeBytes  END AS Downloaded
       FROM RestoreFiles rf INNER JOIN Chunks c ON  rf.ID = c.RestoreFileID    
)";
            DataRow row = null;
            using (RestoreDatabase db = RestoreDatabase.OpenForRead())
            {
                row = db.ExecuteRowQuery(query);
            }
            // The query returns a single row whose only column holds the ratio, which is converted
            // to a double.
            return Convert.ToDouble(row[0]);

        }

        public static double GetRebuildCountProgress()
        {
            // count (restored like statuses) / number of files
            string query = string.Format(@"
SELECT  COALESCE(
(
    (
    SELECT COALESCE(COUNT(ID), 0)
    FROM  RestoreFiles
    WHERE RestoreStatus in ({0}, {1}, {2}, {3}) 
    )
/
    ( 
    SELECT CAST(COUNT(ID) as float) FROM RestoreFiles
    )
), 0)",
              3, 4, 5, 6);
            DataRow row = null;
            using (RestoreDatabase db = RestoreDatabase.OpenForRead())
            {
                row = db.ExecuteRowQuery(query);
            }
            return Convert.ToDouble(row[0]);
        }

        public static double GetRebuildProgress()
        {
            // size of rebuilt (restored type chunks) / total filesize

            string query = string.Format(@"
SELECT  COALESCE(
(
    (
    SELECT COALESCE(SUM(SizeBytes/ CAST(SplitCount AS float)), 0) 
    FROM  Chunks c
    INNER JOIN RestoreFiles rf ON rf.ID = c.RestoreFileID
    WHERE ChunkRestoreStatus in ({0}, {1}, {2}, {3}) 
    )
/
    ( 
    SELECT CAST(SUM(SizeBytes) as float) FROM RestoreFiles
    )
), 0)",
              3, 4, 5, 6);
            DataRow row = null;
            using (RestoreDatabase db = RestoreDatabase.OpenForRead())
            {
                row = db.ExecuteRowQuery(query);
            }
            return Convert.ToDouble(row[0]);
        }

        /// <summary>
        /// The conversion is deferred by yield, so rows are turned into ChunkDescriptions only
        /// while the caller enumerates. The query itself has already run before this method is
        /// called. new Guid throws a FormatException during enumeration if a StorageName is not in
        /// GUID format.
        /// </summary>
        private static IEnumerable<ChunkDescription> GetChunkDescriptionListFromTable(DataTable dataTable)
        {
            foreach (DataRow row in dataTable.Select())
            {
                ChunkDescription cd = new ChunkDescription(
                            new Guid(row["StorageName"].ToString()),
                            Convert.ToInt32(row["ChunkID"]));
                yield return cd;
            }
        }

        public static List<ChunkRecord> GetAllChunksNotRebuilt()
        {
            // Selects the full RestoreFiles and Chunks column set so that the ChunkRecord
            // constructor can build a complete record from each DataRow. It uses the same status
            // filter as GetAllNotRebuiltChunks.
            string select = string.Format(@"
SELECT rf.Id, SourcePath, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, 
ErasureCount, rf.RestoreStatus, SizeBytes, ReplacementInstructions,  FragSizeBytes, FileStateID, 
ChunkRecordID, ChunkID, c.FailedDecodeCount, c.ReceivedFrags, c.ChunkRestoreStatus, StatusModifiedDate
FROM RestoreFiles rf INNER JOIN Chunks c ON rf.Id = c.RestoreFileID
WHERE chunkRestoreStatus NOT IN ({0}, {1}, {2}, {3})",
             3, 4, 5, 6);
            DataTable dt = RestoreDBHelper.ExecuteQuery(select);
            return GetChunkListFromTable(dt);
        }

        public static List<ChunkRecord> GetAllChunksNotRebuiltButCouldBeRebuilt()
        {
            // Combines the not-rebuilt status filter with the ReceivedFrags >= SourceCount test
            // from GetAllNotRebuiltButCouldBeChunks, but returns full ChunkRecords instead of
            // descriptions.
            string select = string.Format(@"
SELECT rf.Id, SourcePath, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, 
ErasureCount, rf.RestoreStatus, SizeBytes, ReplacementInstructions,  FragSizeBytes, FileStateID, 
ChunkRecordID, ChunkID, c.FailedDecodeCount, c.ReceivedFrags, c.ChunkRestoreStatus, StatusModifiedDate
FROM RestoreFiles rf INNER JOIN Chunks c ON rf.Id = c.RestoreFileID
WHERE chunkRestoreStatus NOT IN ({0}, {1}, {2}, {3}) AND c.ReceivedFrags >= SourceCount",
              3, 4, 5, 6);
            DataTable dt = RestoreDBHelper.ExecuteQuery(select);
            return GetChunkListFromTable(dt);
        }


        /// <summary>
        /// Unlike GetChunkDescriptionListFromTable, this builds the whole list eagerly, so every
        /// ChunkRecord is constructed before the method returns.
        /// </summary>
        private static List<ChunkRecord> GetChunkListFromTable(DataTable dt)
        {
            List<ChunkRecord> crList = new List<ChunkRecord>();
            foreach (DataRow dr in dt.Select())
            {
                crList.Add(new ChunkRecord(dr));
            }
            return crList;
        }

        /// <summary>
        /// The includedChunks set is turned by QueryBuilder into a clause matched on StorageName
        /// and ChunkID, which is ANDed with the status filter. The result is a fully built list
        /// exposed as IEnumerable.
        /// </summary>
        public static IEnumerable<ChunkRecord> GetAllNotRebuiltChunks(IEnumerable<ChunkDescription> includedChunks)
        {
            ChunksSchema chunkSchema = new ChunksSchema();
            string select = string.Format(@"
SELECT rf.Id, SourcePath, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, 
ErasureCount, rf.RestoreStatus, SizeBytes, ReplacementInstructions,  FragSizeBytes, FileStateID, 
ChunkRecordID, ChunkID, c.FailedDecodeCount, c.ReceivedFrags, c.ChunkRestoreStatus, StatusModifiedDate
FROM RestoreFiles rf INNER JOIN Chunks c ON rf.Id = c.RestoreFileID
WHERE ChunkRestoreStatus NOT IN ({0}, {1}, {2}, {3}) AND {4}",
                3, 4, 5, 6,
                QueryBuilder.GetChunkIncludeWhereClause(includedChunks, "StorageName", "ChunkID"));
            return GetChunkListFromTable(RestoreDBHelper.ExecuteQuery(select));
        }

        public static void DeleteAllRows()
        {
            ChunksSchema schema = new ChunksSchema();
            QueryBuilder qb = new QueryBuilder(schema);
            using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
            {
                // Runs the delete-all statement that QueryBuilder produces for the Chunks schema,
                // on a connection opened for write and disposed right after.
                db.ExecuteNonQuery(qb.GetDeleteAll());
            }
        }
    }
}
