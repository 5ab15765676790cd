/*
 * Answers backup status and file-count queries, first through the local service client and, when
 * that call reports failure, by reading the backup database directly. The service signals failure
 * with null for objects and a negative number for counts. In each fallback the database method
 * gets null as its last argument. Only GetStatus catches exceptions from the database path, and
 * the rebuild check always goes to the database.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.DataTypes;
using SOLROTIA.Common.DataTypes.FileExplorerDataModel;

namespace SolmeRen
{
    class DatabaseProxy
    { 

        public static bool IsRebuildInProcess()
        {            
                // This check has no service path and calls the database directly.
                return SOLROTIA.Database.BackupDatabase.RebuildInProgress();        
        }

        // First see if the local web server is available, else use database object directly
        internal static SimpleBackupStats GetStatus()
        {            
            SimpleBackupStats backupStatus = SOLROTIA.LocalServer.SOLROTIA.SOLROTIALocalServiceClient.GetBackupStatus();
            // A null status from the service means it was unavailable, so the database is read
            // instead.
            if (backupStatus == null)
            {
                // Exceptions from the direct read are swallowed, so callers can still get null
                // back and must check for it.
                try
                {
                    backupStatus = SOLROTIA.Database.Backup.List.ClientSourceFilesList.GetSimpleBackupStatus(null);
                }
                catch (Exception)
                {
                }
            }
            return backupStatus;
        }

        // First see if the local web server is available, else use database object directly
        internal static int GetUnprotectedFileCount(String vsn, string folderPath)
        {
            int count = SOLROTIA.LocalServer.SOLROTIA.SOLROTIALocalServiceClient.GetUnprotectedFileCount(vsn, folderPath);
            // A negative count marks a failed service call. Exceptions from the database fallback
            // are not caught and reach the caller.
            if (count < 0)
            {
                count = SOLROTIA.Database.Backup.List.ClientSourceFilesList.GetUnprotectedFileCount(vsn, folderPath, null);
            }

            return count;
        }

        internal static int GetProtectedFileCount(String vsn, string folderPath)
        {
            int count = SOLROTIA.LocalServer.SOLROTIA.SOLROTIALocalServiceClient.GetProtectedFileCount(vsn, folderPath);
            // Same pattern as the unprotected count: a negative service result falls back to the
            // database.
            if (count < 0)
            {
                count = SOLROTIA.Database.Backup.List.ClientSourceFilesList.GetProtectedFileCount(vsn, folderPath, null);
            }

            return count;
        }

        internal static int GetUnprotectableFileCount(String vsn, string folderPath)
        {
            int count = SOLROTIA.LocalServer.SOLROTIA.SOLROTIALocalServiceClient.GetUnprotectableFileCount(vsn, folderPath);
            // Same negative-count fallback, here for files counted as unprotectable.
            if (count < 0)
            {
                count = SOLROTIA.Database.Backup.List.ClientSourceFilesList.GetUnprotectableFileCount(vsn, folderPath, null);
            }

            return count;
        }

        internal static int GetTotalFileCount(String vsn, string folderPath)
        {
            int count = SOLROTIA.LocalServer.SOLROTIA.SOLROTIALocalServiceClient.GetTotalFileCount(vsn, folderPath);
            // Same negative-count fallback, here for the total file count.
            if (count < 0)
            {
                count = SOLROTIA.Database.Backup.List.ClientSourceFilesList.GetTotalFileCount(vsn, folderPath, null);
            }

            return count;
        }

        internal static List<FileData> GetProtectedState(IEnumerable<String> fullPaths)
        {
            List<FileData> status = SOLROTIA.LocalServer.SOLROTIA.SOLROTIALocalServiceClient.GetProtectedState(fullPaths);
            // A null list means the service call failed, so protection state is read from the
            // database for the same paths.
            if (status == null)
            {
                status = SOLROTIA.Database.Backup.List.ClientSourceFilesList.GetProtectedState(fullPaths, null);
            }

            return status;
        }
    }
}
