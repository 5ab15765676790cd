/*
 * Maintenance on the backup database's ProtectedFiles rows, plus clean-up of the lineage tables.
 * Every method opens its own short-lived connection, either directly through
 * BackupDatabase.OpenForWrite or through BackupHelper, which opens and disposes one per call. The
 * three state-transition methods first ask ClientSourceFilesList for a count and run their
 * statement only when that count is positive. Moving files between Principle and Unavailable
 * follows each drive's connected state. The FileStateModifiedDate those moves stamp is the value
 * PurgeOldUnavailableFiles later compares against. Pooled commands are handed back in finally
 * blocks so that a failed statement still returns them.
 */
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Record;
using SOLROTIA.Logging;
using SOLROTIA.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace SOLROTIA.Database.Backup
{
    public class ClientSourceFilesHelper
    {
        /// <summary>
        /// fileStateID is formatted into the SQL text, while the date and storage name are bound.
        /// That lets one pooled command serve every row on a single write connection. Each row gets
        /// its own DateTime.Now stamp. An empty sequence opens no connection. A SQLiteException is
        /// logged and not rethrown, so callers cannot tell whether any rows were updated.
        /// </summary>
        public static void UpdateFileState(IEnumerable<string> storageNames, int fileStateID, OperationCanceller canceller)
        {
            string sql = string.Format("UPDATE ProtectedFiles SET FileStateID = {0}, FileStateModifiedDate = $FileStateModifiedDate WHERE StorageName = $StorageName", fileStateID);
            SQLiteCommand updateCommand = SQLiteCommandPool.Get(sql);
            SQLiteParameter updateParam = SQLiteParameterPool.Get("$FileStateModifiedDate", DbType.DateTime);
            SQLiteParameter storageNameParam = SQLiteParameterPool.Get("$StorageName", DbType.String);
            
            try
            {
                // storageNames is enumerated here and again by the foreach, so a lazily built
                // sequence is evaluated twice.
                if (storageNames.Count() > 0)
                {
                    updateCommand.Parameters.Add(updateParam);
                    updateCommand.Parameters.Add(storageNameParam);

                    using (BackupDatabase bdb = BackupDatabase.OpenForWrite(canceller))
                    {
                        foreach (string storageName in storageNames)
                        {
                            updateParam.Value = DateTime.Now;
                            storageNameParam.Value = storageName;

                            bdb.ExecuteNonQuery(updateCommand);
                        }
                    }
                }
            }
            catch (SQLiteException se)
            {
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.BackupDll, "Error updating file state", se);
            }
            finally
            {
                SQLiteCommandPool.Free(updateCommand);
            }
        }
        /// <summary>
        /// Lineage rows are removed before directories. That way, a directory left unreferenced by
        /// the lineage deletion is also caught by the second statement. Each log line records the
        /// number of rows the statement reports deleted.
        /// </summary>
        public static void CleanLineageTable(OperationCanceller canceller)
        {
            // The BackupDB prefix is the join name that BackupDatabase.GetJoinData hands out. This
            // query therefore needs a connection with the backup database attached under that
            // name.
            string deleteLineageOrphansCmd = "SELECT FileID FROM ProtectedFileLineage WHERE FileID not in (SELECT ID FROM BackupDB.ProtectedFiles)";
            string deleteLineageCmd = "DELETE FROM ProtectedFileLineage WHERE FileID in ({0})";
            string deleteDirectoryOrphansCmd = string.Format("DELETE FROM Directories WHERE ID not in (SELECT DirectoryID FROM ProtectedFileLineage)");

            DataTable deleteIDs = Lineage.LineageAndBackupHelper.ExecuteQuery(deleteLineageOrphansCmd, canceller);

            List<long> deleteIDList = new List<long>();

            foreach (DataRow dr in deleteIDs.Rows)
            {
                // The IDs are collected and then deleted as a literal comma-separated list,
                // because the DELETE runs through LineageHelper rather than on the joined
                // connection.
                deleteIDList.Add((long)dr[0]);
            }
            LANVADEXLogger.Info(SOLROTIA.Logging.LogKey.LineageOperations, 
                string.Format("Deleted {0} no longer needed entries in ProtectedFileLineage", 
                Lineage.LineageHelper.ExecuteNonQuery(
                              string.Format(deleteLineageCmd, QueryBuilder.GetCommaSeparatedList(deleteIDList)))));

            LANVADEXLogger.Info(SOLROTIA.Logging.LogKey.LineageOperations, 
                string.Format("Deleted {0} no longer needed entries in Directories", 
                Lineage.LineageHelper.ExecuteNonQuery(deleteDirectoryOrphansCmd)));

        }
        /// <summary>
        /// Removes rows in the Deleted state whose DecayRating is null and returns the count that
        /// ExecuteNonQuery reports. Deleted rows that still carry a DecayRating are kept.
        /// </summary>
        public static int CleanUnneededDeletedFiles(OperationCanceller canceller)
        {
            string deleteFilesCmd = string.Format("DELETE FROM ProtectedFiles WHERE FileStateID = {0} AND DecayRating is null", (int)FileState.Deleted);

            return BackupHelper.ExecuteNonQuery(deleteFilesCmd, canceller);
        }

        /// <summary>
        /// Deletes one storage name at a time on a single write connection, reusing one bound
        /// parameter. An empty sequence opens nothing.
        /// </summary>
        public static void DeleteProtectedFiles(IEnumerable<Guid> storageNames, OperationCanceller opCanceller)
        {
            if (storageNames.Any())
            {

                string sql = string.Format("DELETE FROM ProtectedFiles WHERE StorageName LIKE $StorageName");
                SQLiteCommand command = SQLiteCommandPool.Get(sql);
                SQLiteParameter storageNameParam = SQLiteParameterPool.Get("$StorageName", DbType.String);

                try
                {
                    command.Parameters.Add(storageNameParam);
                    using (BackupDatabase bdb = BackupDatabase.OpenForWrite(opCanceller))
                    {
                        foreach (Guid storageName in storageNames)
                        {
                            // Cancellation is checked before each deletion, so a cancel stops the
                            // loop at the next name rather than mid-statement.
                            if (opCanceller.IsCancellationPending)
                            {
                                break;
                            }

                            storageNameParam.Value = storageName;
                            bdb.ExecuteNonQuery(command);
                        }
                    }
                }
                finally
                {
                    SQLiteCommandPool.Free(command);
                }
            }
        }
        /// <summary>
        /// Finds Principle (FileStateID 1) rows that share a SourceNameHash on the same drive,
        /// keeps one per group and deletes the rest. The returned list holds the storage names of
        /// every deleted row. For example, take a group with IDs 10, 11 and 12. If 11 has the
        /// oldest ProcessStateModifiedDate among those in process states 3, 6 or 7, then 10 and 12
        /// are deleted and their names are returned.
        /// </summary>
        public static List<Guid> DeleteDuplicatePrincipleFiles(OperationCanceller canceller)
        {
            List<Guid> deletedStorageNames = new List<Guid>();
            string protectedFilesAnalysis = @"
SELECT COUNT(SourceNameHash), SourceNameHash, DriveID 
FROM ProtectedFiles WHERE FileStateID = 1
Group by SourceNameHash, DriveID 
HAVING COUNT(SourceNameHash) > 1";

            DataTable dt = BackupHelper.ExecuteQuery(protectedFilesAnalysis, canceller);

            if (dt.Rows.Count == 0)
            {
                return deletedStorageNames;
            }

            string keepCmd = "SELECT ID FROM ProtectedFiles WHERE FileStateID = 1 AND ProcessStateID in (3,6,7) AND SourceNameHash = {0} AND DriveID = {1} ORDER BY ProcessStateModifiedDate ASC LIMIT 1";
            string deleteFilesCmd = "Select StorageName FROM ProtectedFiles WHERE FileStateID = 1 AND SourceNameHash = {0} AND DriveID = {1} AND ID <> {2}";
            string removeFiles = "DELETE FROM ProtectedFiles WHERE StorageName in ({0})";

            if (dt.Rows.Count > 0)
            {
                LANVADEXLogger.Info(SOLROTIA.Logging.LogKey.BackupDll, string.Format("FOUND {0} protected file duplicates.", dt.Rows.Count));
            }
            foreach (DataRow dr in dt.Rows)
            {
                // The kept row is the earliest by ProcessStateModifiedDate among rows in process
                // states 3, 6 or 7.
                DataRow keepRow = BackupHelper.ExecuteRowQuery(string.Format(keepCmd, dr["SourceNameHash"], dr["DriveID"]), canceller);
                // When no row in the group is in states 3, 6 or 7, keepRow is null. The ID then
                // compared against is -1, which selects every row of the group for deletion.
                DataTable deleteableData = BackupHelper.ExecuteQuery(string.Format(deleteFilesCmd, dr["SourceNameHash"], dr["DriveID"], (keepRow == null ? -1 : keepRow["ID"])), canceller);
                List<Guid> deletedFilesStorageNames= new List<Guid>();
                
                if( deleteableData.Rows.Count > 0){

                    foreach (DataRow deleteDataRow in deleteableData.Select())
	                {
                        deletedFilesStorageNames.Add(new Guid(deleteDataRow["StorageName"].ToString()));
	                }
                }
                // Rows are removed by storage name in a single statement per group. The names are
                // collected as Guids so they can be returned to the caller.
                BackupHelper.ExecuteNonQuery(string.Format(removeFiles, QueryBuilder.GetCommaSeparatedStringList(deletedFilesStorageNames)), canceller);
                deletedStorageNames.AddRange(deletedFilesStorageNames);
            }

            return deletedStorageNames;
        }

        /// <summary>
        /// The return value is the count from ClientSourceFilesList.NewUnavailableFiles, not the
        /// number of rows the UPDATE changed. The UPDATE runs only when that count is above zero.
        /// </summary>
        public static int SetUnavailableFilesAsUnavailable(OperationCanceller canceller)
        {
            int retVal = ClientSourceFilesList.NewUnavailableFiles(canceller);
            if (retVal > 0)
            {
                // Only Principle rows on drives whose state is NotConnected change, and they get
                // the current time as their state date. PurgeOldUnavailableFiles later measures
                // age from that date.
                string sql = string.Format("Update ProtectedFiles SET FileStateID = {0}, FileStateModifiedDate = $FileStateModifiedDate WHERE FileStateID = {1} AND DriveID in (SELECT ID FROM Drives WHERE DriveStateID = {2})", (int)FileState.Unavailable, (int)FileState.Principle, (int)Drives.DriveState.NotConnected);
                SQLiteCommand command = new SQLiteCommand(sql);
                SQLiteParameter param = new SQLiteParameter("$FileStateModifiedDate", System.Data.DbType.DateTime);
                param.Value = DateTime.Now;
                command.Parameters.Add(param);


                BackupHelper.ExecuteNonQuery(command, canceller);
            }


            return retVal;
        }
        /// <summary>
        /// Mirror of SetUnavailableFilesAsUnavailable. Unavailable rows on Connected drives go back
        /// to Principle, and the count returned comes from ClientSourceFilesList.NewAvailableFiles.
        /// </summary>
        public static int SetAvailableFilesAsAvailable(OperationCanceller canceller)
        {
            int retVal = ClientSourceFilesList.NewAvailableFiles(canceller);
            if (retVal > 0)
            {
                string sql = string.Format("Update ProtectedFiles SET FileStateID = {0}, FileStateModifiedDate = $FileStateModifiedDate WHERE FileStateID = {1} AND DriveID in (SELECT ID FROM Drives WHERE DriveStateID = {2})", (int)FileState.Principle, (int)FileState.Unavailable, (int)Drives.DriveState.Connected);
                SQLiteCommand command = new SQLiteCommand(sql);
                SQLiteParameter param = new SQLiteParameter("$FileStateModifiedDate",System.Data.DbType.DateTime);
                param.Value = DateTime.Now;
                command.Parameters.Add(param);

                BackupHelper.ExecuteNonQuery(command, canceller);
            }


            return retVal;
        }
        /// <summary>
        /// The cutoff is now minus daysOld. For example, with daysOld 30, Unavailable rows whose
        /// state date is more than 30 days in the past are deleted. The return value is the count
        /// from ClientSourceFilesList.OldUnavailableFiles, not the number of rows deleted.
        /// </summary>
        public static int PurgeOldUnavailableFiles(int daysOld, OperationCanceller canceller)
        {
            int retVal = ClientSourceFilesList.OldUnavailableFiles(daysOld, canceller);
            if (retVal > 0)
            {
                string sql = string.Format("DELETE FROM ProtectedFiles WHERE FileStateID = {0} AND FileStateModifiedDate < $FileStateModifiedDate", (int)FileState.Unavailable);
                SQLiteCommand command = new SQLiteCommand(sql);
                SQLiteParameter param = new SQLiteParameter("$FileStateModifiedDate", System.Data.DbType.DateTime);
                param.Value = DateTime.Now.AddDays(-daysOld);
                command.Parameters.Add(param);

                BackupHelper.ExecuteNonQuery(command, canceller);
            }


            return retVal;
        }
    }
}
