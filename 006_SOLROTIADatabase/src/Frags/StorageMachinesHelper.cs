/*
 * Bulk and single-row maintenance for the StorageMachines table in the frags database. One method
 * deletes machines by storage name, along with every frag row tied to each machine. The others
 * stamp or clear the Created and RSV request/response times with SQLite's local-time now. Each
 * method opens and disposes its own frags connection. The two RSV setters can target the rebuild
 * file instead of the live one.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Frags
{
    public static class StorageMachinesHelper
    {
        /// <summary>
        /// Deletes nothing when the list is empty. Names are handled in order, in batches of at
        /// most ten per write connection. For example, 25 names give three connections handling 10,
        /// 10 and 5 names, with a user-activity check after each batch.
        /// </summary>
        public static void DeleteSourcedFragAndMachineRecords(List<Guid> storageMachineNames, OperationCanceller canceller)
        {
            if (storageMachineNames.Count > 0)
            {
                const string selectIDQuery = "SELECT ID FROM StorageMachines WHERE StorageName = $machineName";
                const string deleteSourcedFragsQuery = "DELETE FROM Frags WHERE MachineID = $machineId";
                const string deleteMachinesQuery = "DELETE FROM StorageMachines WHERE ID = $machineId";

                // Commands and parameters are borrowed from pools here and handed back in the
                // finally block, so every exit path returns them.
                var selectIDCommand = SQLiteCommandPool.Get(selectIDQuery);
                var deleteSourcedFragsCommand = SQLiteCommandPool.Get(deleteSourcedFragsQuery);
                var deleteMachinesCommand = SQLiteCommandPool.Get(deleteMachinesQuery);

                var paramMachineName = SQLiteParameterPool.Get("$machineName", System.Data.DbType.String);
                // One parameter object is added to both delete commands, so assigning its value
                // once feeds both statements.
                var paramMachineId = SQLiteParameterPool.Get("$machineId", System.Data.DbType.Int32);

                try
                {
                    selectIDCommand.Parameters.Add(paramMachineName);
                    deleteSourcedFragsCommand.Parameters.Add(paramMachineId);
                    deleteMachinesCommand.Parameters.Add(paramMachineId);

                    int count = 0;
                    while (count < storageMachineNames.Count)
                    {
                        // Opened per batch rather than per name, so each connection covers up to
                        // ten lookups and deletes.
                        using (var db = FragsDatabase.OpenForWrite(canceller))
                        {
                            // Both counters advance together, so the loop stops at ten names or at
                            // the end of the list, whichever comes first.
                            for (int inner = 0; inner < 10 && count < storageMachineNames.Count; inner++, count++)
                            {
                                paramMachineName.Value = storageMachineNames[count];
                                // The looked-up ID becomes the value of the shared parameter used
                                // by both deletes below.
                                paramMachineId.Value = (Int32) db.ExecuteScalar(selectIDCommand);

                                if ((Int32) paramMachineId.Value != -1)
                                {
                                    // Frag rows are removed before their machine row, so no frag
                                    // is left pointing at a deleted machine ID.
                                    db.ExecuteNonQuery(deleteSourcedFragsCommand);
                                    db.ExecuteNonQuery(deleteMachinesCommand);
                                }
                            }
                        }

                        EngineState.CheckUserActivity();
                    }
                }
                catch (System.Data.SQLite.SQLiteException ex)
                {
                    // An SQLite error is logged and not rethrown, so the names after the failing
                    // one are not processed and the caller sees a normal return.
                    LANVADEXLogger.Error(LogKey.DBConnection, "Unable to delete sourced frags and machines ids", ex);
                }
                finally
                {
                    SQLiteCommandPool.Free(selectIDCommand);
                    SQLiteParameterPool.Free(paramMachineId);

                    // The delete commands share one parameter, so their parameter lists are
                    // emptied before the commands go back to the pool.
                    deleteSourcedFragsCommand.Parameters.Clear();
                    deleteMachinesCommand.Parameters.Clear();

                    SQLiteCommandPool.Free(deleteSourcedFragsCommand);
                    SQLiteCommandPool.Free(deleteMachinesCommand);
                }
            }
        }

        /// <summary>
        /// Sets the Created column for the machines that have none.
        /// </summary>
        public static void UpdateStorageMachineCreatedWhereNull(OperationCanceller canceller)
        {
            // Only rows whose Created is still null get the current local time; existing values
            // stay untouched.
            string sql = "UPDATE StorageMachines SET Created = datetime('now','localtime') WHERE Created is null";

            using (var db = FragsDatabase.OpenForWrite(canceller))
            {
                db.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// Reset RSV information in the StorageMachines table.
        /// </summary>
        /// <param name="machineName">Guid name of the machine to update</param>
        public static void ResetRSV(Guid machineName, OperationCanceller canceller)
        {
            // Clears both RSV timestamps for the one machine whose storage name matches the GUID's
            // string form.
            string sql = string.Format("UPDATE StorageMachines SET LastRSVRequest = NULL, LastRSVResponse = null WHERE storagename = '{0}'", machineName.ToString());

            using (var db = FragsDatabase.OpenForWrite(canceller))
            {
                db.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// Reset RSV information in the StorageMachines table.
        /// </summary>
        /// <param name="machineIDs">IDs of the machines to update</param>
        public static void ResetRSV(IEnumerable<int> machineIDs, OperationCanceller canceller)
        {
            // Same reset as the single-machine overload, but it matches by numeric ID against a
            // comma-separated IN list built from the given IDs.
            string sql = string.Format("UPDATE StorageMachines SET LastRSVRequest = NULL, LastRSVResponse = null WHERE ID in ({0})", QueryBuilder.GetCommaSeparatedList(machineIDs));

            using (var db = FragsDatabase.OpenForWrite(canceller))
            {
                db.ExecuteNonQuery(sql);
            }
        }


        /// <summary>
        /// Updates the LastRSVRequest column.
        /// </summary>
        /// <param name="machine">Guid name of the machine to update.</param>
        public static void SetRSVRequestSent(Guid machine, OperationCanceller canceller, bool isForRebuild = false)
        {
            string sql = string.Format("UPDATE StorageMachines SET LastRSVRequest = datetime('now','localtime') WHERE storagename = '{0}'", machine.ToString());
            // When isForRebuild is true, the rebuild file is opened with a transaction and the
            // canceller goes unused; otherwise the live file is opened for write.
            using (var db = isForRebuild ? FragsDatabase.OpenForRebuild() : FragsDatabase.OpenForWrite(canceller))
            {
                db.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// Updates the LastRSVResponse column.
        /// </summary>
        /// <param name="machine">Guid name of the machine to update.</param>
        public static void SetRSVResponseReceived(Guid machine, OperationCanceller canceller, bool isForRebuild = false)
        {
            // Mirrors SetRSVRequestSent, but stamps LastRSVResponse instead.
            string sql = string.Format("UPDATE StorageMachines SET LastRSVResponse = datetime('now','localtime') WHERE storagename = '{0}'", machine.ToString());
            using (var db = isForRebuild ? FragsDatabase.OpenForRebuild() : FragsDatabase.OpenForWrite(canceller))
            {
                db.ExecuteNonQuery(sql);
            }
        }
    }
}
