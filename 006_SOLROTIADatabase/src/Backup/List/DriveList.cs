/*
 * Reads and updates the Drives table through BackupHelper, which runs each SQL string with the
 * caller's OperationCanceller. The readers lazily yield one Drives record per result row, and
 * UpdateDriveState sets each drive's state by whether its VSN appears in a supplied list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using SOLROTIA.Database.Record;
using SOLROTIA.Database.Paging;
using SOLROTIA.Database.Schema;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Backup.List
{
    public static class DriveList
    {
		public static int GetDriveCount(OperationCanceller canceller)
        {
            DrivesSchema schema = new DrivesSchema();
            return BackupHelper.RowCount(schema, canceller);
        }

        /// <summary>
        /// Because this is an iterator, the query runs only when enumeration starts, and runs again
        /// on each new enumeration.
        /// </summary>
        public static IEnumerable<Drives> GetAll(OperationCanceller canceller)
        {
            DrivesSchema schema = new DrivesSchema();
            String selstmt = String.Format("SELECT {0} FROM {1}",schema.Columns,schema.TableName);

            DataTable table = BackupHelper.ExecuteQuery(selstmt, canceller);
            DataRow[] rows = table.Select();
            foreach (DataRow row in rows)
                yield return new Drives(row);
        }

        public static IEnumerable<Drives> GetAllWithFiles(OperationCanceller canceller)
        {
            DrivesSchema schema = new DrivesSchema();
            // Uses a fixed column list instead of schema.Columns, so these Drives records are
            // built from ID, Letter and VSN only, and only drives referenced by at least one
            // ProtectedFiles row are returned.
            String selstmt = String.Format("SELECT {0} FROM {1} WHERE ID in (SELECT DISTINCT DriveID FROM ProtectedFiles)", "ID, Letter, VSN", schema.TableName);

            DataTable table = BackupHelper.ExecuteQuery(selstmt, canceller);
            DataRow[] rows = table.Select();
            foreach (DataRow row in rows)
                yield return new Drives(row);
        }

        public static void UpdateDriveState(String[] availableDriveList, OperationCanceller canceller)
        {
            // An empty list returns early after logging, so the second update cannot move every
            // drive to state 2.
            if (availableDriveList.Length == 0)
            {
                LANVADEXLogger.Error(LogKey.BackupErrorOccurred, "Drive List is empty when trying to update drive state", new Exception("DriveList empty"));
                return;
            }

            String inlist = GenerateInList(availableDriveList);
            // Listed VSNs get DriveStateID 1 and the rest get 2; a row with a NULL VSN matches
            // neither statement under SQL NULL rules.
            String availableUpdate = String.Format("Update Drives SET DriveStateID = {0} WHERE VSN in ({1})", 1, inlist);
            String removedUpdate = String.Format("Update Drives SET DriveStateID = {0} WHERE VSN not in ({1})", 2, inlist);

            BackupHelper.ExecuteNonQuery(availableUpdate, canceller);
            BackupHelper.ExecuteNonQuery(removedUpdate, canceller);
        }

        private static String GenerateInList(String[] items)
        {
            String[] arr = new String[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                // Quotes are doubled so each value stays one literal: {"A", "B'C"} becomes
                // 'A','B''C'. A null item formats as ''.
                arr[i] = String.Format("'{0}'", items[i] == null ? null : items[i].Replace("'", "''"));
            }

            return String.Join(",", arr);
        }
    }
}
