/*
 * Reads and writes user messages in the messaging database. The static constructor creates the
 * file if it is missing before any member runs. Reads return only messages that are not removed
 * and not expired, and that are either global (ScopeID 0) or were stored by the current process.
 * Removal is a soft delete that stamps DateRemoved. Each call goes through MessagingHelper, which
 * opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Text;
using SOLROTIA.Database.Messaging;
using SOLROTIA.Database.Messaging.Record;

namespace SOLROTIA.Database.Messaging.List
{
    public class UserMessagesList
    {
        static UserMessagesList()
        {
            // Runs once, before the first use of any member, so the later queries never hit a
            // missing file.
            if (!MessagingDatabase.Exists())
            {
                MessagingDatabase.CreateDatabase();
            }
        }

        #region Lists

        public static IEnumerable<UserMessageRecord> GetUserMessages()
        {
            // Rows are copied into a list, so the result does not depend on the connection staying
            // open.
            var retVar = new List<UserMessageRecord>();

            // Expires is compared with today's date, so a message expiring today is already
            // excluded. The scope test keeps global messages plus those stamped with this
            // process's ID.
            string sql = string.Format("SELECT * FROM UserMessage WHERE DateRemoved is null AND (Expires is null OR Expires > date('now')) AND (ScopeID = 0 OR ProcessID = {0})", Process.GetCurrentProcess().Id);

            var dTable = MessagingHelper.ExecuteQuery(sql);

            foreach (DataRow row in dTable.Select())
            {
                retVar.Add(MapRowToUserMessageRecord(row));
            }

            return retVar;
        }

        /// <summary>
        /// Returns the user message with the given key.
        /// </summary>
        /// <param name="messageKey"></param>
        /// <param name="includeDeleted"></param>
        /// <returns></returns>
        public static UserMessageRecord GetUserMessage(string messageKey, bool includeDeleted)
        {
            var queryBuilder = new StringBuilder("SELECT * FROM UserMessage WHERE Key = $Key ");
            // includeDeleted only drops the DateRemoved filter; the expiry and scope filters
            // always apply.
            if (!includeDeleted)
            {
                queryBuilder.Append("AND DateRemoved is null ");
            }

            queryBuilder.Append("AND (Expires is null OR Expires > date('now')) AND (ScopeID = 0 OR ProcessID = {0})");

            // The {0} placeholder in the scope clause is filled with the current process ID, while
            // the key stays a bound parameter.
            var sql = string.Format(queryBuilder.ToString(), Process.GetCurrentProcess().Id);

            SQLiteCommand cmd = new SQLiteCommand(sql);

            var pKey = new SQLiteParameter("$Key", System.Data.DbType.String);
            // A null key is bound as an empty string rather than as DBNull.
            pKey.Value = messageKey ?? string.Empty;
            cmd.Parameters.Add(pKey);

            DataRow row = MessagingHelper.ExecuteRowQuery(cmd);

            // Returns null when no row is found, because the mapper passes a null row straight
            // through.
            return MapRowToUserMessageRecord(row);
        }

        #endregion

        #region Modifications
        public static void AddUserMessage(UserMessageRecord message)
        {
            // Priority, type, scope and the current process ID are formatted straight into the
            // SQL, while key, dates and text are bound as parameters. The stored process ID is
            // what the scope filter in the read methods compares against.
            string sql = string.Format("INSERT INTO UserMessage (Key, PriorityID, TypeID, ScopeID, ProcessID, DateCreated, Expires, MessageText ) VALUES ($Key, {0}, {1}, {2}, {3}, $DateCreated, $Expires, $MessageText)",
                message.PriorityId, message.TypeId, message.ScopeId, Process.GetCurrentProcess().Id);

            SQLiteCommand cmd = new SQLiteCommand(sql);

            var pKey = new SQLiteParameter("$Key", System.Data.DbType.String);
            pKey.Value = message.Key ?? string.Empty;
            cmd.Parameters.Add(pKey);

            var pDateCreated = new SQLiteParameter("$DateCreated", System.Data.DbType.DateTime);
            // The creation time is the local clock at insert time, not the database's own time.
            pDateCreated.Value = DateTime.Now;
            cmd.Parameters.Add(pDateCreated);

            var pExpires = new SQLiteParameter("$Expires", System.Data.DbType.DateTime);
            pExpires.Value = message.Expires;
            cmd.Parameters.Add(pExpires);

            var pMessageText = new SQLiteParameter("$MessageText", System.Data.DbType.String);
            pMessageText.Value = message.MessageText ?? string.Empty;
            cmd.Parameters.Add(pMessageText);

            MessagingHelper.ExecuteInsert(cmd);
        }

        public static void RemoveUserMessage(string messageKey)
        {
            // A soft delete: the row stays, but the DateRemoved filter hides it from the default
            // reads. Every row with the key is stamped.
            string sql = "UPDATE UserMessage SET DateRemoved = $DateRemoved WHERE Key = $Key";

            SQLiteCommand cmd = new SQLiteCommand(sql);


            var pDateRemoved = new SQLiteParameter("$DateRemoved", System.Data.DbType.DateTime);
            pDateRemoved.Value = DateTime.Now;
            cmd.Parameters.Add(pDateRemoved);

            var pKey = new SQLiteParameter("$Key", System.Data.DbType.String);
            pKey.Value = messageKey ?? string.Empty;
            cmd.Parameters.Add(pKey);

            MessagingHelper.ExecuteNonQuery(cmd);
        }

        public static void RemoveUserMessage(long messageId)
        {
            // Same soft delete as the key overload, but matched by row ID.
            string sql = string.Format("UPDATE UserMessage SET DateRemoved = $DateRemoved WHERE ID = '{0}'", messageId);

            SQLiteCommand cmd = new SQLiteCommand(sql);

            var pDateRemoved = new SQLiteParameter("$DateRemoved", System.Data.DbType.DateTime);
            pDateRemoved.Value = DateTime.Now;
            cmd.Parameters.Add(pDateRemoved);

            MessagingHelper.ExecuteNonQuery(cmd);
        }
        #endregion

        /// <summary>
        /// Integer columns are read as Int64, the type SQLite returns, and narrowed to Int32 for
        /// the record. Null date columns become null properties.
        /// </summary>
        private static UserMessageRecord MapRowToUserMessageRecord(DataRow row)
        {
            if (row == null)
            {
                return null;
            }

            var retVar = new UserMessageRecord()
            {
                Id = (Int64)row["ID"],
                Key = row["Key"].ToString(),
                PriorityId = (Int32)((Int64)row["PriorityID"]),
                TypeId = (Int32)((Int64)row["TypeID"]),
                ScopeId = (Int32)((Int64)row["ScopeID"]),
                DateCreated = (DateTime)row["DateCreated"],
                DateRemoved = row["DateRemoved"] == System.DBNull.Value ? null : (DateTime?)row["DateRemoved"],
                Expires = row["Expires"] == System.DBNull.Value ? null : (DateTime?)row["Expires"],
                MessageText = row["MessageText"].ToString()
            };

            return retVar;
        }
    }
}
