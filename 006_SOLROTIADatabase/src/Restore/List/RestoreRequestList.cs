/*
 * Reads restore request rows filtered on their boolean flags and returns them as
 * RestoreRequestRecord objects. Each method binds false to named boolean parameters, runs the
 * query while a read handle is open, returns the pooled command and then yields one record per
 * row. Because the methods are iterators, nothing runs until enumeration starts, and the database
 * is closed again before the first record is yielded.
 */
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Schema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SOLROTIA.Database.Restore.List
{
    /// <summary>
    /// Stateless; each call builds and runs its own query.
    /// </summary>
    public static class RestoreRequestList
    {
        public static IEnumerable<RestoreRequestRecord> GetAllNotPackaged()
        {
            RestoreRequestsSchema schema = new RestoreRequestsSchema();
            // Selects requests whose packaging has not finished, because the bound value is false.
            string msg = String.Format("SELECT {0} FROM {1} WHERE PackagingComplete = $PackagingComplete",
                    schema.Columns,
                    schema.TableName);

            DataTable dt = null;
            var cmd = SQLiteCommandPool.Get(msg);
            cmd.Parameters.Add(RestoreRequestRecord.GetSqlParam(DbType.Boolean, "$PackagingComplete", false));
            using(var db = RestoreDatabase.OpenForRead())
            {
                // The full result is loaded into a DataTable here, so records are built from
                // memory after the handle closes.
                dt = db.ExecuteQuery(cmd);
            }
            SQLiteCommandPool.Free(cmd);

            foreach (DataRow dri in dt.Select())
            {
                yield return new RestoreRequestRecord(dri);
            }
        }

        public static IEnumerable<RestoreRequestRecord> GetAllReadyToTransfer()
        {
            RestoreRequestsSchema schema = new RestoreRequestsSchema();
            // Selects requests whose transfer is not suspended.
            string msg = String.Format("SELECT {0} FROM {1} WHERE SuspendTransfer = $SuspendTransfer",
                    schema.Columns,
                    schema.TableName);

            DataTable dt = null;
            var cmd = SQLiteCommandPool.Get(msg);
            cmd.Parameters.Add(RestoreRequestRecord.GetSqlParam(DbType.Boolean, "$SuspendTransfer", false));
            
            using (var db = RestoreDatabase.OpenForRead())
            {
                dt = db.ExecuteQuery(cmd);
            }
            SQLiteCommandPool.Free(cmd);

            foreach (DataRow dri in dt.Select())
            {
                yield return new RestoreRequestRecord(dri);
            }
        }

        public static IEnumerable<RestoreRequestRecord> GetAllIncomplete()
        {
            RestoreRequestsSchema schema = new RestoreRequestsSchema();
            // Keeps uncancelled requests that are either not yet packaged or not suspended.
            string msg = String.Format("SELECT {0} FROM {1} WHERE (PackagingComplete = $PackagingComplete OR SuspendTransfer = $SuspendTransfer) AND Cancelled = $Cancelled",
                    schema.Columns,
                    schema.TableName);

            DataTable dt = null;
            var cmd = SQLiteCommandPool.Get(msg);
            // Parameters are bound by name, so adding them in a different order from the SQL text
            // does not change which value goes where.
            cmd.Parameters.Add(RestoreRequestRecord.GetSqlParam(DbType.Boolean, "$SuspendTransfer", false));
            cmd.Parameters.Add(RestoreRequestRecord.GetSqlParam(DbType.Boolean, "$PackagingComplete", false));
            cmd.Parameters.Add(RestoreRequestRecord.GetSqlParam(DbType.Boolean, "$Cancelled", false));

            using (var db = RestoreDatabase.OpenForRead())
            {
                dt = db.ExecuteQuery(cmd);
            }
            SQLiteCommandPool.Free(cmd);

            foreach (DataRow dri in dt.Select())
            {
                yield return  new RestoreRequestRecord(dri);
            }
        }
    }
}
