/*
 * Read-only queries over the ProtectedFiles table, sometimes joined to Drives or to directory
 * lineage, that return counts, byte sums, storage GUIDs, drive-qualified paths or ClientSourceFile
 * objects. Each method builds its SQL text, runs it through BackupHelper, LineageAndBackupHelper
 * or a BackupDatabase opened for reading inside a using block, and converts the resulting rows.
 * The only shared state is the two static SQL fragments, which GetInteruptedFile and
 * GetProtectedState splice into their queries. The two iterator methods run their query only once
 * enumeration starts, so SelectByIDGreaterThan needs the caller's database to stay open until
 * then.
 */
using FileExplorerDataModel = SOLROTIA.Common.DataTypes.FileExplorerDataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Schema;
using SOLROTIA.Logging;
using SOLROTIA.Shared;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Common.DataTypes;
using SOLROTIA.Database.Lineage;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Record;

namespace SOLROTIA.Database.Backup.List
{
    public static class ClientSourceFilesList
    {
        /// <summary>
        /// Built once, when the class is first used, from the schema's column list, with the
        /// drive's Letter and VSN (renamed DriveVSN) appended. Rows of this shape are what
        /// GetInteruptedFile passes to the ClientSourceFile row constructor.
        /// </summary>
        public static string BasePFRSelectStatement = String.Format("SELECT pfr.{0}, Letter,VSN as DriveVSN ", new ClientSourceFilesSchema().Columns);
        /// <summary>
        /// The LEFT OUTER JOIN keeps files whose DriveId matches no drive row. For those files
        /// Letter and DriveVSN come back null.
        /// </summary>
        public const string BasePFRFromStatement = " FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId ";

        /// <summary>
        /// Finds a file still in the pending-backup process state that has at least one stage date
        /// set to something other than the default date. Returns null when no file matches. It runs
        /// under a new OperationCanceller, not one supplied by the caller.
        /// </summary>
        public static ClientSourceFile GetInteruptedFile()
        {
            // The default date goes through the same ToSqliteDateString formatting as the stored
            // dates, so the text comparisons line up; the single {3} placeholder fills all seven
            // date tests.
            string sqlSelectStatement = String.Format("{0} {1} WHERE ProcessStateID = {2} AND (DateAcquired <> '{3}' OR DateCompressed <> '{3}' OR DateEncrypted <> '{3}' OR DateMerged <> '{3}' OR DateSplit <> '{3}' OR DateErasured <> '{3}' OR DatePackaged <> '{3}')",
                BasePFRSelectStatement,
                BasePFRFromStatement,
                (int)ProcessState.PendingBackup,
                Globals.DEFAULT_DATE.ToSqliteDateString()
                );
            // The query has no ORDER BY, so when several files match, SQLite decides which row
            // comes first.
            DataRow row = BackupHelper.ExecuteRowQuery(sqlSelectStatement, new OperationCanceller());

            if (row != null) 
                return new ClientSourceFile(row);
            else
                return null;
        }

        /// <summary>
        /// True when at least one ProtectedFiles row has both the given FRN and the given file
        /// state. The numeric values are formatted straight into the SQL text.
        /// </summary>
        public static bool ExistsByFRNAndFileState(UInt64 frn, FileState fileState, OperationCanceller canceller)
        {
            string statement = String.Format("SELECT COUNT(*) AS Total FROM ProtectedFiles WHERE FileStateID = {0} AND FRN = {1}",(int)fileState, frn);
            


            DataRow row = BackupHelper.ExecuteRowQuery(statement, canceller);

            // COUNT(*) returns one row even when nothing matches. The null and DBNull checks still
            // turn a missing result into false, and a count of 0 also gives false.
            return row != null && row[0] != DBNull.Value && Convert.ToInt64(row[0]) > 0;
        }

        /// <summary>
        /// String.Format has no placeholders here, so the statement is the literal. SUM over zero
        /// rows yields NULL in SQLite, which is why DBNull maps to 0.
        /// </summary>
        public static Int64 GetTotalProtectedAndPendingTransBytes(OperationCanceller canceller)
        {
            string statement = String.Format("SELECT SUM(SizeBytes) AS TotalBytes FROM ProtectedFiles WHERE FileStateID in (1) AND ProcessStateID IN (2,3,6,7)");
            DataRow row = BackupHelper.ExecuteRowQuery(statement, canceller);

            if (row != null && row[0] != DBNull.Value)
                return Convert.ToInt64(row[0]);
            else
                return 0;
        }

        /// <summary>
        /// Same sum as the method above, with a wider filter: one more file state and one more
        /// process state are included.
        /// </summary>
        public static Int64 GetTotalPotentialSizeBytes(OperationCanceller canceller)
        {
            string statement = "SELECT SUM(SizeBytes) AS TotalBytes FROM ProtectedFiles WHERE FileStateID in (1,11) AND ProcessStateID IN (1,2,3,6,7)";
            DataRow row = BackupHelper.ExecuteRowQuery(statement, canceller);

            if (row != null && row[0] != DBNull.Value)
                return Convert.ToInt64(row[0]);
            else
                return 0;
        }

        /// <summary>
        /// Only files in file states 1 and 11 are considered.
        /// </summary>
        public static SimpleBackupStats GetSimpleBackupStatus(OperationCanceller canceller)
        {
            //TotalFiles: Everything. Anything not finsished backup files + protectedFiles + UnproctectableFiles
            //ProtectedFiles: What has been backed up
            //UnprotectableFiles: What might exist but is no longer there
            //ProtectedBytes: How much of the data is Protected
            //TotalBytes: The total size of protected data

            string statement = 
@"SELECT SUM( TotalFiles) AS TotalFiles,  
SUM( ProtectedFiles) AS ProtectedFiles,
SUM( UnprotectableFiles) AS UnprotectableFiles,  
SUM( ProtectedBytes) AS ProtectedBytes,  
SUM( TotalBytes) AS TotalBytes
FROM
(
SELECT
CASE WHEN ProcessStateID IN (1,2,3,6,7) THEN 1 ELSE 0 END AS TotalFiles,
CASE WHEN ProcessStateID IN (3,6,7) THEN 1 ELSE 0 END AS ProtectedFiles,
CASE WHEN ProcessStateID = 4 THEN 1 ELSE 0 END AS UnprotectableFiles,
CASE WHEN ProcessStateID IN (3,6,7) THEN SizeBytes ELSE 0 END AS ProtectedBytes,
CASE WHEN ProcessStateID IN (1,2,3,6,7) THEN SizeBytes ELSE 0 END AS TotalBytes
FROM ProtectedFiles
WHERE FileStateID in (1,11)
)";

            // If no rows pass the filter, every SUM is NULL and each field falls back to 0. The
            // (long) unboxing expects SQLite to return integer sums as Int64.
            DataRow row = BackupHelper.ExecuteRowQuery(statement, canceller);
            // Worked example over three matching rows: state 3 with 100 bytes, state 1 with 50
            // bytes, state 4 with 20 bytes. The result is TotalFiles 2, ProtectedFiles 1,
            // UnprotectableFiles 1, ProtectedBytes 100, TotalBytes 150. The state-4 row counts
            // only as unprotectable.
            SimpleBackupStats sbs = new SimpleBackupStats()
            {
                TotalBytes = row["TotalBytes"] == DBNull.Value ? 0 : (long)row["TotalBytes"],
                ProtectedBytes = row["ProtectedBytes"] == DBNull.Value ? 0 : (long)row["ProtectedBytes"],
                TotalFiles = row["TotalFiles"] == DBNull.Value ? 0 : (long)row["TotalFiles"],
                ProtectedFiles = row["ProtectedFiles"] == DBNull.Value ? 0 : (long)row["ProtectedFiles"],
                UnprotectableFiles = row["UnprotectableFiles"] == DBNull.Value ? 0 : (long)row["UnprotectableFiles"],
            };

           return sbs;
        }

        /// <summary>
        /// Sums sizes scaled by .001 over files with a positive DecayRating that have a packaged
        /// date later than SqlDateTime.MinValue. Because of the multiplication, SQLite returns a
        /// REAL. The result is then truncated toward zero: sizes 1500 and 2600 give 1.5 + 2.6 =
        /// 4.1, returned as 4.
        /// </summary>
        public static Int64 GetCheckSum(OperationCanceller canceller)
        {
            string statement = String.Format("SELECT SUM(SizeBytes*.001) FROM ProtectedFiles WHERE DecayRating > 0 AND DatePackaged > '{0}'",
            ((DateTime)System.Data.SqlTypes.SqlDateTime.MinValue).ToSqliteDateString());

            using (BackupDatabase backupDb = BackupDatabase.OpenForRead(canceller))
            {
                DataTable dt = backupDb.ExecuteQuery(statement);
                // An aggregate without GROUP BY always yields exactly one row, so Rows[0] exists.
                return dt.Rows[0][0] == DBNull.Value ? 0 : (long)(double)dt.Rows[0][0];
            }      
        }


        /// <summary>
        /// Returns the input GUIDs that appear as a StorageName, in the order SQLite yields them.
        /// Any exception, including a StorageName that fails to parse, is logged and turned into
        /// null. Callers must therefore tell null apart from an empty array.
        /// </summary>
        public static Guid[] GetGuidsByGuids(Guid[] guids, OperationCanceller canceller)
        {
            string guidList = QueryBuilder.GetCommaSeparatedStringList(guids.ToList());
            string statement = String.Format("SELECT StorageName FROM ProtectedFiles WHERE StorageName in ({0}) ", guidList);

            
            using (BackupDatabase backupDb = BackupDatabase.OpenForRead(canceller))
            {
                try
                {
                    DataTable dt = backupDb.ExecuteQuery(statement);
                    Guid[] fileGuids = new Guid[dt.Rows.Count];
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        fileGuids[i] = new Guid((string)dt.Rows[i][0]);
                    }

                    return fileGuids;
                }
                catch (Exception e)
                {
                    LANVADEXLogger.Error(LogKey.RestoreErrors, "GuidsByGuids error" + e.Message, e, true);
                    return null;
                }
            }   
        }

        /// <summary>
        /// Same lookup as GetGuidsByGuids, but keeps only files with a packaged date later than
        /// SqlDateTime.MinValue. There is no catch, so exceptions reach the caller.
        /// </summary>
        public static Guid[] GetGuidsThatShouldBeOnServer(Guid[] guids, OperationCanceller canceller)
        {
            string guidList = QueryBuilder.GetCommaSeparatedStringList(guids.ToList());
            string statement = String.Format("SELECT StorageName FROM ProtectedFiles WHERE StorageName in ({0}) AND DatePackaged > '{1}'",
                guidList, ((DateTime)System.Data.SqlTypes.SqlDateTime.MinValue).ToSqliteDateString());

            using (BackupDatabase backupDb = BackupDatabase.OpenForRead(canceller))
            {
                DataTable dt = backupDb.ExecuteQuery(statement);
                Guid[] fileGuids = new Guid[dt.Rows.Count];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    fileGuids[i] = new Guid((string)dt.Rows[i][0]);
                }

                return fileGuids;
            }
        }

        /// <summary>
        /// Each result is the drive Letter text directly followed by SourceName. The inner JOIN
        /// drops files whose DriveID has no Drives row. The list is fully built before the database
        /// is disposed.
        /// </summary>
        public static IEnumerable<string> GetFilesByProcessState(IEnumerable<ProcessState> states, OperationCanceller canceller)
        {
            string stateIds = string.Join(",", states.Select(state => ((int)state).ToString()).ToArray());
            string statement = string.Format("SELECT d.Letter, pf.SourceName FROM ProtectedFiles pf JOIN Drives d ON pf.DriveID = d.ID WHERE pf.FileStateID in (1, 3) AND pf.ProcessStateID IN ({0}) ",
                stateIds);

            List<string> filePaths = new List<string>();
            using (BackupDatabase backupDb = BackupDatabase.OpenForRead(canceller))
            {
                DataTable dt = backupDb.ExecuteQuery(statement);

                foreach (DataRow dr in dt.Select())
                {
                    filePaths.Add(dr["Letter"].ToString() + dr["SourceName"].ToString());
                }
            }
            return filePaths;
        }

        /// <summary>
        /// Appends a correlated count column named fieldName; the leading comma means it must
        /// follow an existing select column. The always-false "1 = 2" lets every file type be added
        /// with " OR ", and with no file types the count is 0. For types {"jpg","png"}, the filter
        /// becomes (1 = 2 OR SourceName LIKE '%.jpg' OR SourceName LIKE '%.png'). Quotes inside a
        /// type are doubled, and a null type adds '%.'.
        /// </summary>
        private static void AppendFileTypeQuery(StringBuilder sb, string fieldName, string stateIds, IEnumerable<string> fileTypes )
        {
            sb.Append(@", (SELECT COUNT(StorageName)
                FROM ProtectedFiles 
                WHERE FileStateID = 1 AND ProcessStateID  IN (" + stateIds + ") AND (1 = 2 ");

            foreach (string fileType in fileTypes)
            {
                sb.Append( " OR  SourceName LIKE '%." + (fileType == null ? null : fileType.Replace("'", "''")) + "'");
            }

            sb.Append(")) AS " + fieldName);
        }

        /// <summary>
        /// LIMIT 1 without ORDER BY returns the ROWID of whichever row SQLite's scan yields first.
        /// </summary>
        public static int GetMinRowID(OperationCanceller canceller)
        {
             using (BackupDatabase newBackupDB = BackupDatabase.OpenForRead(canceller))
            {
                return (int)newBackupDB.ExecuteScalar("SELECT ROWID FROM ProtectedFiles LIMIT(1)");
            }
        }

        /// <summary>
        /// Sorting descending before LIMIT 1 gives the largest ROWID.
        /// </summary>
        public static int GetMaxRowID(OperationCanceller canceller)
        {
            using (BackupDatabase newBackupDB = BackupDatabase.OpenForRead(canceller))
            {
                return (int)newBackupDB.ExecuteScalar("SELECT ROWID FROM ProtectedFiles ORDER BY ROWID DESC LIMIT(1)");
            }
        }

        /// <summary>
        /// Because this is an iterator, the caller's SQL runs on the first MoveNext, not at call
        /// time. The whole result is loaded into a DataTable, then each row goes through
        /// ClientSourceFilePool.Get, so the statement's columns must suit what the pool reads.
        /// </summary>
        public static IEnumerable<ClientSourceFile> SelectForBackupStrategy(string sqlSelectStatement, OperationCanceller canceller)
        {
            DataTable users = BackupHelper.ExecuteQuery(sqlSelectStatement, canceller);

            foreach (DataRow dr in users.Select())
            {
                yield return ClientSourceFilePool.Get(dr);
            }

        }

        /// <summary>
        /// The caller owns db and must keep it open until enumeration finishes, because the query
        /// runs lazily. The filter is on the ID column, not ROWID, and the select text repeats the
        /// two static fragments.
        /// </summary>
        public static IEnumerable<ClientSourceFile> SelectByIDGreaterThan(long ID, BackupDatabase db)
        {
            ClientSourceFilesSchema schema = new ClientSourceFilesSchema();
            string sqlSelectStatement = String.Format("SELECT pfr.{0},Letter, VSN as DriveVSN FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId WHERE pfr.ID > {1}", 
                schema.Columns, 
                ID);

            DataTable users = db.ExecuteQuery(sqlSelectStatement);

            foreach (DataRow dr in users.Select())
            {
                yield return ClientSourceFilePool.Get(dr);
            }
        }

        public static bool SourceFilesExist(OperationCanceller canceller)
        {
            using (BackupDatabase backupDb = BackupDatabase.OpenForRead(canceller))
            {
                // EXISTS yields true as soon as one row is present, so this answers "is the table
                // non-empty".
                return backupDb.ExecuteExists("SELECT EXISTS (SELECT StorageName FROM ProtectedFiles LIMIT (1))");
            }      
        }

        
        /// <summary>
        /// The cutoff is strict: a file modified exactly at beforeDate is excluded. The date is
        /// formatted with the same extension as other stored dates and compared as text.
        /// </summary>
        public static List<Guid> GetByProcessStateAndDateBefore(ProcessState state, DateTime beforeDate, OperationCanceller canceller)
        {
            string statement = String.Format("SELECT StorageName FROM ProtectedFiles WHERE ProcessStateID = {0} AND ProcessStateModifiedDate < '{1}'",
                                            (int)state,
                                            beforeDate.ToSqliteDateString());
            List<Guid> fileGuids = new List<Guid>();
            DataTable dt = BackupHelper.ExecuteQuery(statement, canceller);
            foreach (DataRow dr in dt.Select())
            {
                fileGuids.Add(new Guid(dr["StorageName"].ToString()));
            }
            return fileGuids;
        }

        

        /// <summary>
        /// Counts files marked Unavailable that sit on drives now in the Connected state.
        /// </summary>
        public static int NewAvailableFiles(OperationCanceller canceller)
        {
            int count = 0;
            string statement = String.Format("SELECT COUNT(*) FROM ProtectedFiles WHERE FileStateID = {0} AND DriveID in (SELECT ID FROM Drives WHERE DriveStateID = {1})",
                                            (int) FileState.Unavailable,
                                            (int)Drives.DriveState.Connected);

            using (BackupDatabase newBackupDB = BackupDatabase.OpenForRead(canceller))
            {
                count = (int)newBackupDB.ExecuteScalar(statement);
            }
            return count;
        }

        /// <summary>
        /// The cutoff is local time now minus daysOld days. For example, daysOld 30 counts files
        /// whose file state changed more than 30 days ago, and daysOld 0 uses the current moment.
        /// </summary>
        public static int OldUnavailableFiles(int daysOld, OperationCanceller canceller)
        {
            int count = 0;
            string statement = String.Format("SELECT COUNT(*) FROM ProtectedFiles WHERE FileStateID = {0} AND FileStateModifiedDate < $FileStateModifiedDate",
                                            (int)FileState.Unavailable);

            SQLiteCommand cmd = new SQLiteCommand(statement);
            // Here the date is bound as a typed parameter rather than formatted into the SQL text,
            // as other methods in this class do.
            SQLiteParameter modifiedDateParam = new SQLiteParameter("$FileStateModifiedDate", DbType.DateTime);

            modifiedDateParam.Value = DateTime.Now.AddDays(-daysOld);
            cmd.Parameters.Add(modifiedDateParam);

            using (BackupDatabase newBackupDB = BackupDatabase.OpenForRead(canceller))
            {
                count = (int)newBackupDB.ExecuteScalar(cmd);
            }
            return count;
        }

        /// <summary>
        /// Mirror of NewAvailableFiles: counts files in the Principle state whose drive is now
        /// NotConnected.
        /// </summary>
        public static int NewUnavailableFiles(OperationCanceller canceller)
        {
            int count = 0;
            string statement = String.Format("SELECT COUNT(*) FROM ProtectedFiles WHERE FileStateID = {0} AND DriveID in (SELECT ID FROM Drives WHERE DriveStateID = {1})",
                                            (int)FileState.Principle,
                                            (int)Drives.DriveState.NotConnected);

            using (BackupDatabase newBackupDB = BackupDatabase.OpenForRead(canceller))
            {
                count = (int)newBackupDB.ExecuteScalar(statement);
            }
            return count;
        }

        /// <summary>
        /// The four public counters differ only in the set of process states handed to CountFiles.
        /// </summary>
        public static int GetProtectedFileCount(string vsn, string folderPath, OperationCanceller canceller)
        {
            return CountFiles(vsn, folderPath, new[] { ProcessState.ProcessComplete, ProcessState.PendingRepair, ProcessState.PendingRepairTransfer }, canceller);
        }

        public static int GetUnprotectedFileCount(string vsn, string folderPath, OperationCanceller canceller)
        {
            return CountFiles(vsn, folderPath, new[] { ProcessState.PendingBackup, ProcessState.PendingTransfer }, canceller);
        }

        public static int GetUnprotectableFileCount(string vsn, string folderPath, OperationCanceller canceller)
        {
            return CountFiles(vsn, folderPath, new[] { ProcessState.InsufficientSpace }, canceller);
        }

        /// <summary>
        /// The state set is the union of the unprotected and protected sets, so InsufficientSpace
        /// files are not in this total.
        /// </summary>
        public static int GetTotalFileCount(string vsn, string folderPath, OperationCanceller canceller)
        {
            return CountFiles(vsn, folderPath, new[] { ProcessState.PendingBackup, ProcessState.PendingTransfer, ProcessState.ProcessComplete, ProcessState.PendingRepair, ProcessState.PendingRepairTransfer }, canceller);
        }

        /// <summary>
        /// Counts the files of the drive with the volume serial number that lie in the folder
        /// (given with or without its drive) or below it, and are in one of the states.
        /// </summary>
        private static int CountFiles(string vsn, string folderPath, IEnumerable<ProcessState> states, OperationCanceller canceller)
        {
            // Drops a leading drive prefix, so "C:\Users\Docs" becomes "\Users\Docs". The Length
            // check keeps inputs such as "" or "C" from indexing past the end.
            string folder = folderPath.Length >= 2 && folderPath[1] == ':' ? folderPath.Substring(2) : folderPath;
            // The file state is fixed to Principle, and the state numbers are formatted in as
            // integers. The VSN and folder are bound as parameters. The folder match compares
            // SourceName's prefix with lower() on both sides, so case is ignored for ASCII
            // letters.
            SQLiteCommand cmd = new SQLiteCommand(string.Format(
                "SELECT COUNT(*) FROM ProtectedFiles pfr INNER JOIN Drives d ON d.ID = pfr.DriveID WHERE d.VSN = $VSN AND FileStateID = {0} " +
                "AND lower(substr(SourceName, 1, length($Folder))) = lower($Folder) AND ProcessStateID IN ({1})",
                (int)FileState.Principle, string.Join(",", states.Select(state => (int)state))));
            cmd.Parameters.AddWithValue("$VSN", vsn);
            // The trailing backslash is normalized: "\Users\Docs" and "\Users\Docs\" both become
            // "\Users\Docs\", so "\Users\DocsOld\a.txt" does not match. An empty folder, or "C:",
            // becomes "\", which matches every SourceName beginning with a backslash on that
            // drive.
            cmd.Parameters.AddWithValue("$Folder", folder.TrimEnd('\\') + "\\");
            using (BackupDatabase db = BackupDatabase.OpenForRead(canceller))
            {
                // Convert.ToInt32 accepts whichever numeric type the count comes back as.
                return Convert.ToInt32(db.ExecuteScalar(cmd));
            }
        }

        /// <summary>
        /// Every path is assumed to be on the first path's drive, and First() throws on an empty
        /// sequence. Files are found by the hash of the path without its first two characters, and
        /// then restricted to that drive Letter. Paths with no matching row are simply absent from
        /// the result.
        /// </summary>
        public static List<FileExplorerDataModel.FileData> GetProtectedState(IEnumerable<string> fullPaths, OperationCanceller canceller)
        {
            List<FileExplorerDataModel.FileData> files = new List<FileExplorerDataModel.FileData>();

            string driveLetter = fullPaths.First().Substring(0, 2);
            // For example, "C:\a\b.txt" gives driveLetter "C:" and hashes "\a\b.txt".
            string pathHashList = QueryBuilder.GetCommaSeparatedList(fullPaths.Select(p => (long)ClientSourceFile.CalcSourceNameHash(p.Substring(2))));

            //Get by appropriate fileStateIds
            string statement = string.Format(@"
SELECT
StorageName, 
SourceName, 
CASE WHEN ProcessStateID IN ({0}) THEN 1 ELSE 0 END AS IsProtected,
CASE WHEN ProcessStateID = {1} THEN 1 ELSE 0 END AS IsUnprotectable
{2} 
WHERE FileStateID = 1 AND SourceNameHash IN ({3}) AND Letter = '{4}'", 
                                            string.Format("{0}, {1},{2}", (int)ProcessState.PendingRepair, (int)ProcessState.PendingRepairTransfer, (int)ProcessState.ProcessComplete),
                                            (int)ProcessState.InsufficientSpace,
                                            BasePFRFromStatement,
                                            pathHashList,
                                            driveLetter.Replace("'", "''"));
            // Returned paths are rebuilt from the first path's drive letter and the stored
            // SourceName. The 0/1 CASE columns become booleans through Convert.ToBoolean.
            DataTable dt = BackupHelper.ExecuteQuery(statement, canceller);
            List<FileExplorerDataModel.FileData> protectedSourceFiles = new List<FileExplorerDataModel.FileData>();
            foreach (DataRow dr in dt.Select())
            {
                protectedSourceFiles.Add(new FileExplorerDataModel.FileData(
                    new Guid(dr["StorageName"].ToString()),
                    driveLetter + dr["SourceName"].ToString(),
                    Convert.ToBoolean(dr["IsProtected"]),
                    Convert.ToBoolean(dr["IsUnprotectable"])));
            }
            return protectedSourceFiles;
        }

        /// <summary>
        /// Same membership test as GetGuidsByGuids, taking any sequence and returning a list. There
        /// is no catch, so failures propagate.
        /// </summary>
        public static List<Guid> GetExistingSourceFileGuids(IEnumerable<Guid> potentialGuids, OperationCanceller canceller)
        {
            string statement = string.Format("Select StorageName FROM ProtectedFiles where StorageName in ({0})", 
                                                QueryBuilder.GetCommaSeparatedStringList(potentialGuids));

            DataTable dt = BackupHelper.ExecuteQuery(statement, canceller);
            List<Guid> sourceFileGuids = new List<Guid>();
            foreach (DataRow dr in dt.Rows)
            {
                sourceFileGuids.Add(new Guid(dr["StorageName"].ToString()));
            }

            return sourceFileGuids;

        }

        /// <summary>
        /// Unlike CountFiles, this counts only files linked through ProtectedFileLineage to exactly
        /// the one directory row with this path on the drive with this VSN; subfolders are not
        /// included. ProtectedFiles is read as BackupDB.ProtectedFiles, so the helper's connection
        /// must expose the backup database under that name.
        /// </summary>
        private static int GetFileCountByProcessState(string driveVSN, string folderPath, IEnumerable<ProcessState> states, OperationCanceller canceller)
        {
            // A colon at index 1 marks a drive prefix such as "D:", which is stripped before the
            // path is looked up.
            if (folderPath.IndexOf(":") == 1)
            {
                folderPath = folderPath.Substring(2);
            }

            // An empty path, as left by "D:", becomes "\" so it matches the drive's root directory
            // row.
            if (folderPath == string.Empty)
                folderPath = "\\";

            
            string stateIds = string.Join(",", states.Select(state => ((int)state).ToString()).ToArray());

            // If no directory or drive matches, the scalar subquery is NULL, the equality never
            // holds, and the count is 0.
            string sqlCountByState = "SELECT COUNT(*) FROM BackupDB.ProtectedFiles pf JOIN ProtectedFileLineage pfl ON pf.ID = pfl.FileID WHERE pf.FileStateID in (1, 3) AND pf.ProcessStateID IN (" + stateIds + ") AND pfl.DirectoryID = (SELECT ID FROM directories WHERE path = '{0}' AND DriveID = (SELECT ID FROM Drives WHERE VSN = '{1}'))";
            DataTable dt = LineageAndBackupHelper.ExecuteQuery(
                                                                    string.Format(sqlCountByState,folderPath.Replace("'", "''"),driveVSN == null ? null : driveVSN.Replace("'", "''")),
                                                                    canceller
                                                                );
            // A null or empty table from the helper also yields 0.
            if (dt != null && dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0][0]);
            }
            return 0;

        }



    }
}
