using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Restore.List
{
    /// <summary>
    /// Static helpers over the StoragePeers table, the machines that hold frags for the restore.
    /// A peer that was never asked has TransferState Null (as inserted) or NotStarted; one that was
    /// asked is RequestComplete, InProgress or Error until it is Complete. In the SQL, $ followed
    /// by a TransferStates name stands for that state's value.
    /// </summary>
    public static class StoragePeersList
    {
        /// <summary>
        /// No contact attempt and nothing received since $Time.
        /// </summary>
        private const string Stale = "LastContactAttempt < $Time AND LastReceivedDate < $Time";
        private const string Asked = "TransferState IN ($RequestComplete, $InProgress, $Error)";

        public static int RowCount()
        {
            return RestoreDBHelper.RowCount(new StoragePeersSchema());
        }

        public static int DeleteAllRows()
        {
            return RestoreDBHelper.ExecuteNonQuery(new QueryBuilder(new StoragePeersSchema()).GetDeleteAll());
        }

        /// <summary>
        /// Peers a request has been sent to, whatever came of it.
        /// </summary>
        public static int GetContactedCount()
        {
            return Count("TransferState NOT IN ($Null, $NotStarted)");
        }

        public static int GetTransferCompleteCount()
        {
            return Count("TransferState = $Complete");
        }

        public static int GetErrorContactingCount()
        {
            return Count("TransferState = $Error");
        }

        /// <summary>
        /// Peers that may still send frags: every peer not Complete.
        /// </summary>
        public static int GetAllNotCompleteCount()
        {
            return Count("TransferState <> $Complete");
        }

        public static int UncompletedPeerCount()
        {
            return GetAllNotCompleteCount();
        }

        /// <summary>
        /// Deletes the peers not in the list, the machines holding frags of the files still needed.
        /// </summary>
        public static void DeleteUneededStoragePeers(List<string> neededPeers)
        {
            HashSet<string> needed = new HashSet<string>(neededPeers, StringComparer.OrdinalIgnoreCase);
            using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
            {
                SQLiteCommand cmd = SQLiteCommandPool.Get("DELETE FROM StoragePeers WHERE Id = $Id");
                SQLiteParameter id = BaseRecord.GetSqlParam(DbType.Int32, "$Id", 0);
                cmd.Parameters.Add(id);
                foreach (DataRow row in db.ExecuteQuery("SELECT Id, StorageName FROM StoragePeers").Rows)
                {
                    if (!needed.Contains(row["StorageName"].ToString()))
                    {
                        id.Value = Convert.ToInt32(row["Id"]);
                        db.ExecuteNonQuery(cmd);
                    }
                }
                SQLiteCommandPool.Free(cmd);
            }
        }

        /// <summary>
        /// Peers transferring now: asked and not yet failed or Complete, with a contact attempt or
        /// frags received since the given time.
        /// </summary>
        public static List<StoragePeers> GetCurrentPeers(DateTime since)
        {
            return Select("TransferState IN ($RequestComplete, $InProgress) AND (LastContactAttempt >= $Time OR LastReceivedDate >= $Time)",
                null, BaseRecord.GetSqlParam(DbType.DateTime, "$Time", since));
        }

        /// <summary>
        /// Sets every peer's last contact and last received dates to "never", the calendar
        /// minimum, so that activity from before does not count as current.
        /// </summary>
        public static void ResetLastContactAndReceive()
        {
            SQLiteCommand cmd = SQLiteCommandPool.Get("UPDATE StoragePeers SET LastContactAttempt = $Never, LastReceivedDate = $Never");
            cmd.Parameters.Add(BaseRecord.GetSqlParam(DbType.DateTime, "$Never", CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime));
            RestoreDBHelper.ExecuteNonQuery(cmd);
            SQLiteCommandPool.Free(cmd);
        }

        /// <summary>
        /// Online peers never asked, stale since the given time.
        /// </summary>
        public static List<StoragePeers> GetBestNotStarted(IEnumerable<string> onlinePeers, DateTime staleTime)
        {
            return Select("TransferState IN ($Null, $NotStarted) AND " + Stale,
                onlinePeers, BaseRecord.GetSqlParam(DbType.DateTime, "$Time", staleTime));
        }

        /// <summary>
        /// Online peers asked but not Complete and not relay-only, stale since the given time.
        /// </summary>
        public static List<StoragePeers> GetBestInterruptedPeers(IEnumerable<Guid> onlinePeers, DateTime staleTime)
        {
            return GetBestAsked(onlinePeers, staleTime, false);
        }

        /// <summary>
        /// Online relay-only peers asked but not Complete, stale since the given time.
        /// </summary>
        public static List<StoragePeers> GetBestRelayOnlyPeers(IEnumerable<Guid> onlinePeers, DateTime staleTime)
        {
            return GetBestAsked(onlinePeers, staleTime, true);
        }

        private static List<StoragePeers> GetBestAsked(IEnumerable<Guid> onlinePeers, DateTime staleTime, bool relayOnly)
        {
            return Select(Asked + " AND RelayOnly = $RelayOnly AND " + Stale,
                onlinePeers.Select(g => g.ToString()),
                BaseRecord.GetSqlParam(DbType.DateTime, "$Time", staleTime),
                BaseRecord.GetSqlParam(DbType.Int32, "$RelayOnly", Convert.ToInt32(relayOnly)));
        }

        /// <summary>
        /// The peers matching the where clause, best first: fewest consecutive failures, then the
        /// longest since the last contact attempt, then the order they were added. A non-null
        /// onlinePeers keeps only the peers named in it.
        /// </summary>
        private static List<StoragePeers> Select(string where, IEnumerable<string> onlinePeers, params SQLiteParameter[] parameters)
        {
            StoragePeersSchema schema = new StoragePeersSchema();
            SQLiteCommand cmd = GetCommand(string.Format("SELECT {0} FROM {1} WHERE {2} ORDER BY ConsecutiveFails, LastContactAttempt, Id",
                schema.Columns, schema.TableName, where));
            cmd.Parameters.AddRange(parameters);
            DataTable dt = RestoreDBHelper.ExecuteQuery(cmd);
            SQLiteCommandPool.Free(cmd);

            HashSet<string> online = onlinePeers == null ? null : new HashSet<string>(onlinePeers, StringComparer.OrdinalIgnoreCase);
            List<StoragePeers> peers = new List<StoragePeers>();
            foreach (DataRow row in dt.Rows)
            {
                StoragePeers peer = new StoragePeers(row);
                if (online == null || online.Contains(peer.StorageName))
                {
                    peers.Add(peer);
                }
            }
            return peers;
        }

        private static int Count(string where)
        {
            SQLiteCommand cmd = GetCommand(new QueryBuilder(new StoragePeersSchema()).GetRowCount(where));
            int count = Convert.ToInt32(RestoreDBHelper.ExecuteRowQuery(cmd)[0]);
            SQLiteCommandPool.Free(cmd);
            return count;
        }

        /// <summary>
        /// Binds the value of each TransferStates member whose $Name occurs in the SQL.
        /// </summary>
        private static SQLiteCommand GetCommand(string sql)
        {
            SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
            foreach (StoragePeers.TransferStates state in Enum.GetValues(typeof(StoragePeers.TransferStates)))
            {
                if (sql.Contains("$" + state))
                {
                    cmd.Parameters.Add(BaseRecord.GetSqlParam(DbType.Int32, "$" + state, (int)state));
                }
            }
            return cmd;
        }
    }
}
