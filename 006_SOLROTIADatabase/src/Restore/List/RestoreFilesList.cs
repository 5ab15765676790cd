/*
 * Queries and updates the RestoreFiles table and its Chunks rows in the restore database, by
 * turning restore status values into SQL filters. Readers build a SQL string from the schema's
 * table and column names, run it through RestoreDBHelper, and map the resulting DataTable rows
 * into paths, storage-name GUIDs, RestoreFiles records, counts or byte totals. Writers open the
 * database for writing once and run their statements inside that one scope. AddRange inserts each
 * file and then its chunks, because the chunks need the row id the insert just produced. Many
 * methods differ only in which set of status values they include or exclude, so compare their
 * filters before reusing one in place of another.
 */
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.Database.Restore.Schema;
using SOLROTIA.Database.Schema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RestoreFilesRestoreStatus = SOLROTIA.Database.Record.RestoreFiles.RestoreStatusTypes;

namespace SOLROTIA.Database.Restore.List
{
    /// <summary>
    /// Stateless helpers; every call creates its own schema object and SQL text, so the methods can
    /// be called in any order.
    /// </summary>
    public static class RestoreFilesList
    {
        /// <summary>
        /// Gets all files not yet rebuilt.
        /// </summary>
        /// <returns></returns>
        public static List<RestoreFiles> GetAllFilesNotRebuilt()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Excludes four statuses, so rows in every other status (including ErrorRestoring's
            // neighbours such as NotRestored or Excluded) are returned.
            string msg = string.Format("SELECT {0} FROM {1} WHERE RestoreStatus <> {2} AND RestoreStatus <> {3} AND RestoreStatus <> {4} AND RestoreStatus <> {5} ", schema.Columns,
                    schema.TableName, (int)RestoreFilesRestoreStatus.Restored, (int)RestoreFilesRestoreStatus.RestoredDone, (int)RestoreFilesRestoreStatus.AlreadyExists, (int)RestoreFilesRestoreStatus.ErrorRestoring);
            // Each returned row is turned into a full RestoreFiles record by GetRFListFromTable.
            return GetRFListFromTable(RestoreDBHelper.ExecuteQuery(msg));
         
        }

        /// <summary>
        /// Gets all paths.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllPaths()
        {
            // Sorted ascending, so callers receive paths in lexical order.
            string msg = "SELECT SourcePath FROM RestoreFiles ORDER BY SourcePath ASC";
            
            DataTable dt = RestoreDBHelper.ExecuteQuery(msg);
            List<string> list = new List<string>();
            foreach (DataRow dri in dt.Rows)
            {
                // The direct string cast throws InvalidCastException if a SourcePath value is
                // NULL, because the cell then holds DBNull.
                list.Add((string)dri[0]);
            }
            return list;
        }

        /// <summary>
        /// Gets all paths that start with the given value.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <returns></returns>
        public static List<string> GetAllPathsBeginsWith(string folder)
        {
            // The trailing % makes this a prefix match, so "C:\Data" also matches
            // "C:\DataOld\x.txt"; the folder value is passed through DBHelper.SqlEncode before it
            // is placed inside the quotes.
            string msg = String.Format("SELECT SourcePath FROM RestoreFiles WHERE SourcePath LIKE '{0}%'", DBHelper.SqlEncode(folder));

            DataTable dt = RestoreDBHelper.ExecuteQuery(msg);
            List<string> list = new List<string>();
            foreach (DataRow dri in dt.Rows)
            {
                list.Add((string)dri[0]);
            }
            return list;
        }

        /// <summary>
        /// Gets the storage names of all files that still need to be restored.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetFilesNeededForRestore()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Uses the same four excluded statuses as GetAllFilesNotRebuilt but selects only the
            // StorageName column instead of schema.Columns.
            string msg = String.Format("SELECT {0} FROM {1} " +
                "WHERE RestoreStatus <> {2} AND RestoreStatus <> {3} AND RestoreStatus <> {4} AND RestoreStatus <> {5} ", "StorageName",
                schema.TableName,
                (int)RestoreFilesRestoreStatus.Restored,
                (int)RestoreFilesRestoreStatus.RestoredDone,
                (int)RestoreFilesRestoreStatus.AlreadyExists,
                (int)RestoreFilesRestoreStatus.ErrorRestoring
                );
            List<string> files = new List<string>();

            DataTable dt = RestoreDBHelper.ExecuteQuery(msg);
            foreach (DataRow dri in dt.Rows)
            {
                // ToString turns a NULL StorageName into an empty string rather than throwing.
                files.Add(dri["StorageName"].ToString());
            }
            return files;
        }

        public static int GetFilesNeededCount()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Only AlreadyExists is excluded, so already restored files are still counted;
            // GetRemainingCount is the variant that also leaves out restored and failed files.
            string msg = String.Format("SELECT COUNT(Id) FROM {0} WHERE RestoreStatus <> {1}",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.AlreadyExists
                    );
            return (int)RestoreDBHelper.ExecuteScalar(msg);
        }

        public static List<string> GetAllThatAlreadyExistOnDisk()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Returns source paths of files marked AlreadyExists, in whatever order the database
            // yields them.
            string msg = String.Format("SELECT SourcePath FROM {0} WHERE RestoreStatus = {1}",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.AlreadyExists
                    );
            List<string> list = new List<string>();

            DataTable dt = RestoreDBHelper.ExecuteQuery(msg);
            foreach (DataRow dri in dt.Select())
            {
                // Convert.ToString maps DBNull to an empty string, so NULL paths appear as "".
                list.Add(Convert.ToString(dri["SourcePath"]));
            }
            return list;
        }

        public static IEnumerable<string> GetDriveNames()
        {
            List<string> list = new List<string>();
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Groups on the leading characters of SourcePath so each distinct prefix appears once
            // in the result.
            string msg = String.Format("SELECT SUBSTR(SourcePath,0, 3) AS DriveLetter FROM RestoreFiles GROUP BY SUBSTR(SourcePath,0, 3)", schema.Columns, schema.TableName);
            DataTable dt = RestoreDBHelper.ExecuteQuery(msg);
            foreach (DataRow dri in dt.Rows)
            {
                list.Add(dri["DriveLetter"].ToString());
            }
            return list;
        }

        public static int GetRebuiltCount()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Restored and RestoredDone are both treated as rebuilt, so the count covers files in
            // either state.
            string msg = String.Format("SELECT COUNT(Id) FROM {0} WHERE RestoreStatus = {1} OR RestoreStatus = {2}",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.Restored,
                    (int)RestoreFilesRestoreStatus.RestoredDone);
            return (int)RestoreDBHelper.ExecuteScalar(msg);
        }

        public static int GetRemainingCount()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Example: with statuses Restored, ErrorRestoring and NotRestored in three rows, only
            // the NotRestored row is counted, so the result is 1.
            string msg = String.Format("SELECT COUNT(Id) FROM {0} WHERE RestoreStatus not in ({1},{2},{3},{4})",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.Restored,
                    (int)RestoreFilesRestoreStatus.RestoredDone,
                    (int)RestoreFilesRestoreStatus.ErrorRestoring,
                    (int)RestoreFilesRestoreStatus.AlreadyExists);
            return (int)RestoreDBHelper.ExecuteScalar(msg);
        }

        public static int GetErrorRebuildingCount()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            string msg = String.Format("SELECT COUNT(Id) FROM {0} WHERE RestoreStatus = {1}",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.ErrorRestoring);
            return (int)RestoreDBHelper.ExecuteScalar(msg);
        }

        public static int GetAlreadyExistsCount()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            string msg = String.Format("SELECT COUNT(Id) FROM {0} WHERE RestoreStatus = {1}",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.AlreadyExists);
            return (int)RestoreDBHelper.ExecuteScalar(msg);
        }

        public static long GetRebuiltBytes()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();

            // Uses the same two rebuilt statuses as GetRebuiltCount, so the byte total matches
            // that count's rows.
            string msg = String.Format("SELECT SUM(SizeBytes) FROM {0} WHERE RestoreStatus = {1} OR RestoreStatus = {2}",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.Restored,
                    (int)RestoreFilesRestoreStatus.RestoredDone
                    );

            // SUM yields NULL when no rows match, so that case returns 0 instead of reaching
            // Convert.ToInt64; each check and the conversion run the query again.
            if (RestoreDBHelper.ExecuteQuery(msg).Rows[0][0] != null && RestoreDBHelper.ExecuteQuery(msg).Rows[0][0] != DBNull.Value)
            {
                return Convert.ToInt64(RestoreDBHelper.ExecuteQuery(msg).Rows[0][0]);
            }
            else
                return 0;
        }

        public static long GetAlreadyExistBytes()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();

            string msg = String.Format("SELECT SUM(SizeBytes) FROM {0} WHERE RestoreStatus = {1}",
                    schema.TableName,
                    (int)RestoreFilesRestoreStatus.AlreadyExists
                    );

            // Same NULL-to-zero handling as GetRebuiltBytes, applied to files marked
            // AlreadyExists.
            if (RestoreDBHelper.ExecuteQuery(msg).Rows[0][0] != null && RestoreDBHelper.ExecuteQuery(msg).Rows[0][0] != DBNull.Value)
            {
                return Convert.ToInt64(RestoreDBHelper.ExecuteQuery(msg).Rows[0][0]);
            }
            else
                return 0;
        }

        public static long GetTotalBytes()
        {
            // Any exception while querying or converting is returned as 0, so a caller cannot tell
            // a failure from an empty table.
            try
            {
                RestoreFilesSchema schema = new RestoreFilesSchema();

                string msg = String.Format("SELECT SUM(SizeBytes) FROM {0}",
                        schema.TableName
                        );

                DataTable dt = RestoreDBHelper.ExecuteQuery(msg);
                // Rows.Count is checked before indexing, and DBNull from SUM over no rows also
                // gives 0.
                if (dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                {
                    return Convert.ToInt64(dt.Rows[0][0]);
                }
                else
                    return 0;

            }
            catch (Exception)
            {

                return 0;

            }
            
        }

        public static long GetBytesNeededForRestore()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();

            // coalesce turns the NULL that SUM gives for no matching rows into 0, so the
            // conversion below always gets a number when a row is returned.
            string msg = String.Format("SELECT coalesce(SUM(SizeBytes),0) FROM {0} " +
                 "WHERE RestoreStatus <> {1}",
                schema.TableName,
                (int)RestoreFilesRestoreStatus.AlreadyExists
            );
            DataTable dt = RestoreDBHelper.ExecuteQuery(msg);

            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt64(dt.Rows[0][0]);
            }
            else
                return 0;
        }

        public static long GetBytesNeededToCompleteRestore()
        {
            // Excluded files are also left out here, unlike GetRemainingCount, which keeps
            // Excluded rows but leaves out ErrorRestoring ones.
            string msg = String.Format("\r\nSELECT \r\nSUM(SizeBytes)\r\nFROM  RestoreFiles\r\nWHERE RestoreStatus NOT IN ({0},{1},{2},{3})",
                (int)RestoreFilesRestoreStatus.AlreadyExists,
                (int)RestoreFilesRestoreStatus.RestoredDone,
                (int)RestoreFilesRestoreStatus.Restored,
                (int)RestoreFilesRestoreStatus.Excluded);

            // NULL from SUM over no matching rows is returned as 0.
            if (RestoreDBHelper.ExecuteQuery(msg).Rows[0][0] != null && RestoreDBHelper.ExecuteQuery(msg).Rows[0][0] != DBNull.Value)
            {
                return Convert.ToInt64(RestoreDBHelper.ExecuteQuery(msg).Rows[0][0]);
            }
            else
                return 0;
        }

        public static int GetTransferredCount()
        {
            ChunksSchema schema = new ChunksSchema();
            // Counts chunk rows, not files, in any of the four transferred chunk states, so a file
            // split into several chunks adds several to this count.
            string msg = String.Format("SELECT COUNT(ChunkRecordID) FROM {0} WHERE ChunkRestoreStatus in ({1}, {2}, {3}, {4})",
                schema.TableName,
                (int)ChunkRestoreStatus.ChunkTransferred,
                (int)ChunkRestoreStatus.ChunkTransferredRestoringDone,
                (int)ChunkRestoreStatus.ChunkTransferredDone,
                (int)ChunkRestoreStatus.ChunkTransferredRestored
                );
            return (int)RestoreDBHelper.ExecuteScalar(msg);
        }

        public static List<Guid> GetAllRebuiltOrExistNames()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Returns storage names of files that were rebuilt or already present, parsed as
            // GUIDs.
            string msg = String.Format("SELECT StorageName FROM {0} WHERE RestoreStatus in ({1}, {2}, {3})",
                schema.TableName,
                (int)RestoreFilesRestoreStatus.Restored,
                (int)RestoreFilesRestoreStatus.RestoredDone,
                (int)RestoreFilesRestoreStatus.AlreadyExists
                );
            return GetGuidListFromTable(RestoreDBHelper.ExecuteQuery(msg), "StorageName");
        }

        public static List<Guid> GetAllNotRebuiltNames()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Selects files in AllDataTransferred, NotRestored or CannotRestore, the states
            // treated here as not rebuilt.
            string msg = String.Format("SELECT StorageName FROM {0} WHERE RestoreStatus in ({1},{2},{3})",
                schema.TableName,
                (int)RestoreFilesRestoreStatus.AllDataTransferred,
                (int)RestoreFilesRestoreStatus.NotRestored,
                (int)RestoreFilesRestoreStatus.CannotRestore
                );
            return GetGuidListFromTable(RestoreDBHelper.ExecuteQuery(msg), "StorageName");
        }

        public static List<Guid> GetAllNotRebuiltButCouldBeNames()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Joins each file to its chunks and keeps files in a not-rebuilt status that have
            // chunks in one of three transferred states, so the join supplies the chunk condition
            // per file.
            string msg = String.Format("SELECT rf.StorageName FROM RestoreFiles rf " +
                    "join Chunks c on rf.ID = c.RestoreFileID " +
                    "WHERE RestoreStatus in ({1},{2},{3}) " +
                    "AND c.ChunkRestoreStatus in ({4},{5},{6})",
                schema.TableName,
                (int)RestoreFilesRestoreStatus.AllDataTransferred,
                (int)RestoreFilesRestoreStatus.NotRestored,
                (int)RestoreFilesRestoreStatus.CannotRestore,
                (int)ChunkRestoreStatus.ChunkTransferredRestoringDone,
                (int)ChunkRestoreStatus.ChunkTransferred,
                (int)ChunkRestoreStatus.ChunkTransferredDone
                );
            return GetGuidListFromTable(RestoreDBHelper.ExecuteQuery(msg), "StorageName");
        }

        /// <summary>
        /// Deletes all rows.
        /// </summary>
        /// <returns></returns>
        public static int DeleteAllRows()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // The write handle is disposed when the using block ends, after the delete has run.
            using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
            {
                // Returns whatever ExecuteNonQuery reports for the delete statement built by
                // QueryBuilder.
                return db.ExecuteNonQuery(new QueryBuilder(schema).GetDeleteAll());
            }
        }

        public static void DeleteStorageNames(IEnumerable<string> storageNames)
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            string msg = "";
            // All deletes share one write handle instead of opening the database once per name.
            using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
            {
                foreach (var item in storageNames)
                {
                    // Each storage name gets its own DELETE statement; an empty sequence runs none
                    // and leaves the table unchanged.
                    msg = String.Format("DELETE FROM {0} WHERE StorageName = '{1}'", schema.TableName, DBHelper.SqlEncode(item));
                    db.ExecuteNonQuery(msg);
                }
            }
        }

        public static int RowCount()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Delegates the counting to RestoreDBHelper using this table's schema.
            return RestoreDBHelper.RowCount(schema);
        }

        public static int[] AddRange(RestoreFiles[] list)
        {
            // The result array has one slot per input record, so an empty input returns an empty
            // array and inserts nothing.
            int[] returnedIds = new int[list.Length];

            // Parameter names and the DbType array below are matched by index, and the loop
            // further down fills parameters by the same index, so all three must keep the same
            // order as the INSERT column list.
            string[] fields = new string[]{
                "$SourcePath", "$SourceHash", "$SourceHashTypeId", "$StorageName", "$AliasName", "$SplitCount", "$SourceCount", "$ErasureCount", "$RestoreStatus", "$SizeBytes", "$ReplacementInstructions",
                "$FileStateID"
            };

            DbType[] types = new DbType[]
            {DbType.String, DbType.String, DbType.Int32, DbType.String, DbType.String, DbType.Int32, DbType.Int32, DbType.Int32, DbType.Int32, DbType.Int64, DbType.Int32,DbType.Int32};

            string msg = "INSERT INTO RestoreFiles (SourcePath, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, ErasureCount, RestoreStatus, SizeBytes, ReplacementInstructions, FileStateID) " +
                            "VALUES ($SourcePath, $SourceHash, $SourceHashTypeId, $StorageName, $AliasName, $SplitCount, $SourceCount, $ErasureCount, $RestoreStatus, $SizeBytes, $ReplacementInstructions, $FileStateID) ";

            using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
            {
                // One pooled command is prepared once with all twelve parameters and reused for
                // every record; only the values change per row.
                var cmd = SQLiteCommandPool.Get(msg);
                for (int i = 0; i < fields.Length; i++)
                {
                    cmd.Parameters.Add(SQLiteParameterPool.Get(fields[i], types[i]));
                }

                // Records are inserted in array order, so returnedIds[i] belongs to list[i].
                for (int i = 0; i < list.Length; i++)
                {
                    cmd.Parameters[0].Value = list[i].SourcePath;
                    cmd.Parameters[1].Value = list[i].SourceHash;
                    // SourceHashType is converted to an int so it matches the Int32 type given for
                    // $SourceHashTypeId.
                    cmd.Parameters[2].Value = Convert.ToInt32(list[i].SourceHashType);
                    cmd.Parameters[3].Value = list[i].StorageName;
                    cmd.Parameters[4].Value = list[i].AliasName;
                    cmd.Parameters[5].Value = list[i].SplitCount;
                    cmd.Parameters[6].Value = list[i].SourceCount;
                    cmd.Parameters[7].Value = list[i].ErasureCount;
                    cmd.Parameters[8].Value = list[i].RestoreStatus;
                    cmd.Parameters[9].Value = list[i].SizeBytes;
                    cmd.Parameters[10].Value = list[i].ReplacementInstructions;
                    cmd.Parameters[11].Value = list[i].FileStateID;

                    // The id from this insert is written back into the record before InsertChunks
                    // runs, so the chunks are stored against the new row in the same open
                    // database.
                    returnedIds[i] = db.ExecuteInsert(cmd);
                    list[i].Id = returnedIds[i];
                    SOLROTIA.Database.Restore.Record.ChunkRecord.InsertChunks(list[i], db);
                }
                // The command goes back to the pool only after every record has been inserted.
                SQLiteCommandPool.Free(cmd);
            }

            return returnedIds;
        }

        /// <summary>
        /// Gets the RF list from table.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <returns></returns>
        private static List<RestoreFiles> GetRFListFromTable(DataTable dt)
        {
            List<RestoreFiles> list = new List<RestoreFiles>();
            // Each row is passed whole to the RestoreFiles constructor, which reads its own fields
            // from it.
            foreach (DataRow dri in dt.Select())
            {
                list.Add(new RestoreFiles(dri));
            }
            return list;
        }

        /// <summary>
        /// Collects one column from every row as strings, using ToString so NULL cells become empty
        /// strings.
        /// </summary>
        private static List<string> GetStringListFromTable(DataTable dt, string key)
        {
            List<string> list = new List<string>();
            foreach (DataRow dri in dt.Select())
            {
                list.Add(dri[key].ToString());
            }
            return list;
        }

        private static List<Guid> GetGuidListFromTable(DataTable dt, string key)
        {
            List<Guid> list = new List<Guid>();
            foreach (DataRow dri in dt.Select())
            {
                // Each value is parsed with the Guid string constructor, which throws
                // FormatException if a stored name is not in GUID format.
                list.Add(new Guid(dri[key].ToString()));
            }
            return list;
        }


        public static bool AllExist(IEnumerable<Guid> list)
        {
            // The names are placed into an IN list built by
            // QueryBuilder.GetCommaSeparatedStringList.
            string msg = String.Format("SELECT COUNT(Storagename) FROM RestoreFiles WHERE StorageName in ({0})", QueryBuilder.GetCommaSeparatedStringList(list));
            // True only when the matching row count equals the number of input items; example:
            // input {a, a} with one row named a gives count 1 against 2, so the result is false.
            return RestoreDBHelper.ExecuteScalar(msg) == list.Count();
        }

        /// <summary>
        /// Gets the name begins with.
        /// </summary>
        /// <param name="startingPath">The starting path.</param>
        /// <returns></returns>
        public static List<RestoreFiles> GetNameBeginsWith(string startingPath)
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            // Prefix match on SourcePath, returning full records sorted by path.
            string msg = String.Format("SELECT {0} FROM {1} WHERE SourcePath LIKE '{2}%' ORDER BY SourcePath", schema.Columns, schema.TableName, DBHelper.SqlEncode(startingPath));
            return GetRFListFromTable(RestoreDBHelper.ExecuteQuery(msg));

        }

        public static void IncludeFiles(List<string> filePaths)
        {
            // Sets every listed path back to NotRestored; paths not present in the table are
            // ignored by the UPDATE.
            string msg = String.Format("UPDATE RestoreFiles SET RestoreStatus = {0} WHERE SourcePath in ({1})",
                (int)RestoreFilesRestoreStatus.NotRestored, QueryBuilder.GetCommaSeparatedStringList(filePaths));
            RestoreDBHelper.ExecuteNonQuery(msg);
        }

        public static void IncludeFolders(List<string> folderPaths)
        {
            List<string> sqlPaths = new List<string>();
            foreach (var item in folderPaths)
            {
                // Each folder becomes its own prefix LIKE clause, padded with spaces so the joined
                // "OR" stays a separate keyword.
                sqlPaths.Add(string.Format(" SourcePath LIKE '{0}%' ", DBHelper.SqlEncode(item)));
            }

            // Example: folders "C:\A" and "D:\B" give the condition SourcePath LIKE 'C:\A%' OR
            // SourcePath LIKE 'D:\B%'; at least one folder is needed for the WHERE clause to have
            // a condition.
            string msg = String.Format("UPDATE RestoreFiles SET RestoreStatus = {0} WHERE {1}",
                (int)RestoreFilesRestoreStatus.NotRestored, String.Join("OR", sqlPaths.ToArray()));
            RestoreDBHelper.ExecuteNonQuery(msg);
        }

        public static void DeleteExcluded()
        {
            // Chunks are deleted first because their subquery finds files by this status; deleting
            // the files first would leave that subquery empty and keep their chunks.
            string msg = "DELETE FROM Chunks WHERE RestoreFileID in (SELECT ID FROM RestoreFiles WHERE RestoreStatus = 8)";
            string msg2 = "DELETE FROM RestoreFiles WHERE RestoreStatus = 8";
            // The two deletes run as separate calls, one after the other.
            RestoreDBHelper.ExecuteNonQuery(msg);
            RestoreDBHelper.ExecuteNonQuery(msg2);
        }
    }
}
