/*
 * Maps one row of the StoragePeers table to an object and back; the row tracks a peer's transfer
 * through fragment counts, a state and several dates. Single-row writes go through
 * RestoreDBHelper, which opens and closes a restore database connection for each call.
 * BulkUpdateFragsReceived instead keeps one write connection open for a whole batch. Insert and
 * Update format numbers directly into the SQL and let BuildCommand bind the four dates as
 * parameters. ResetObject supplies defaults that MapData then overwrites from a row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Schema;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Record
{
	public class StoragePeers : BaseRecord
	{
		/// <summary>
		/// Stored as its integer value; Null (-1) is the ResetObject default.
		/// </summary>
		public enum TransferModes
		{
			Null = -1,
			JustThese = 3
		}
		/// <summary>
		/// NotStarted is 1 and the later members count up from it: RequestComplete 2, InProgress 3,
		/// Complete 4, Cancelled 5, Error 6. The raw SQL in this class depends on these numbers.
		/// </summary>
		public enum TransferStates
		{
			Null = -1, NotStarted = 1, RequestComplete, InProgress, Complete, Cancelled, Error
		}

		#region Record Properties

		public string StorageName { get; set; }
		public DateTime RequestComplete { get; set; }
		public DateTime DownloadComplete { get; set; }
		public TransferModes TransferMode { get; set; }
		public TransferStates TransferState { get; set; }
		public int TotalFrags { get; set; }
		public int FragsReceived { get; set; }
		public DateTime LastContactAttempt { get; set; }
		public DateTime LastReceivedDate { get; set; }
		public int JunkPackagesReceived { get; set; }
		public int ConsecutiveFails { get; set; }
		public bool RelayOnly { get; set; }
		#endregion

		public StoragePeers()
			: base(new StoragePeersSchema(), LogKey.RestoreDatabaseError)
		{
			ResetObject();
		}

		public StoragePeers(DataRow dr)
			: this()
		{
			MapData(dr);
		}

		#region Insert

		public override int Insert()
		{
			// INSERT OR IGNORE skips a row that breaks a table constraint without raising an
			// error. JunkPackagesReceived, ConsecutiveFails and RelayOnly are not among the
			// inserted columns.
			string sql =
																String.Format("INSERT OR IGNORE INTO StoragePeers (StorageName, RequestComplete, DownloadComplete, TransferMode, TransferState, TotalFrags, FragsReceived, LastContactAttempt, LastReceivedDate ) VALUES ('{0}', $RequestComplete, $DownloadComplete, {1}, {2}, {3}, {4}, $LastContactAttempt, $LastReceivedDate) ",
																							  DBHelper.SqlEncode(StorageName),
																							  (int)TransferMode,
																							  (int)TransferState,
																							  TotalFrags,
																							  FragsReceived);

			SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
			BuildCommand(cmd);

            // RestoreDBHelper.ExecuteInsert forwards to the database's ExecuteNonQuery, so Id
            // takes that call's return value.
            this.Id = RestoreDBHelper.ExecuteInsert(cmd);
			SQLiteCommandPool.Free(cmd);
			return this.Id;
		}
		#endregion
		#region Update

		public override bool Update()
		{
			// Writes every field, including the three that Insert leaves out, matching on Id;
			// returns true when at least one row changed.
			string sql =
				string.Format("UPDATE StoragePeers SET StorageName='{0}', RequestComplete=$RequestComplete, DownloadComplete=$DownloadComplete, TransferMode = {1},  TransferState = {2}, TotalFrags = {3}, FragsReceived = {4}, LastContactAttempt=$LastContactAttempt, LastReceivedDate=$LastReceivedDate, JunkPackagesReceived = {5},  ConsecutiveFails = {6}, RelayOnly = {7} WHERE Id={8}",
									  DBHelper.SqlEncode(StorageName),
									  (int)TransferMode,
									  (int)TransferState,
									  TotalFrags,
									  FragsReceived,
									  JunkPackagesReceived,
									  ConsecutiveFails,
									  Convert.ToInt32(RelayOnly),
									  Id);

			bool result = false;
			SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
			BuildCommand(cmd);
            result = RestoreDBHelper.ExecuteNonQuery(cmd) > 0;
			SQLiteCommandPool.Free(cmd);
			return result;
		}

		public static void ResetUnfinishedAllDonePeers()
		{
			// Moves peers from Complete (4) back to NotStarted (1) when fewer fragments arrived
			// than expected. Example: TotalFrags 10 with FragsReceived 7 is reset. A row still
			// holding the default TotalFrags of -1 never matches, because 0 < -1 is false.
			string sql = "UPDATE StoragePeers SET TransferState = 1 WHERE TransferState = 4 AND FragsReceived < TotalFrags";
			SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
			RestoreDBHelper.ExecuteNonQuery(cmd);
			SQLiteCommandPool.Free(cmd);
		}

		#endregion
		#region Delete

		/// <summary>
		/// Deletes this peer recrod
		/// </summary>
		public override bool Delete()
		{
			string sql = String.Format("DELETE FROM StoragePeers WHERE ID = {0}", Id);
			return RestoreDBHelper.ExecuteNonQuery(sql) > 0;
		}
		#endregion
		#region SelectByStorageName

		public static StoragePeers SelectByStorageName(Guid storageName)
		{
			StoragePeersSchema schema = new StoragePeersSchema();
			// The Guid is formatted in its default hyphenated text form and compared with
			// StorageName. ID is selected in addition to the schema columns. Returns null when no
			// row matches.
			string sql = string.Format("SELECT ID, {0} FROM {1} WHERE StorageName='{2}'", schema.Columns, schema.TableName, storageName);

            StoragePeers peer = null;
            DataRow r = RestoreDBHelper.ExecuteRowQuery(sql);
            if (r != null)
            {
                peer = new StoragePeers(r);
            }
            return peer;
        }

        #endregion

        /// <summary>
        /// For each pair, adds the count to FragsReceived, stamps LastReceivedDate, and moves the
        /// peer to InProgress unless it is already Complete. Example: pairs (A, 5) and (B, 2) add 5
        /// to A and 2 to B, leaving the state of any Complete row unchanged.
        /// </summary>
        public static void BulkUpdateFragsReceived(IEnumerable<KeyValuePair<Guid, int>> peersAndFrags)
        {
            string sql = string.Format(
                "UPDATE StoragePeers SET LastReceivedDate = $LastReceivedDate,"
                + " FragsReceived = FragsReceived + $FragIncrement WHERE StorageName = $StorageName;"
                + " UPDATE StoragePeers SET TransferState = {0} WHERE StorageName = $StorageName AND TransferState <> {1}",
                (int)StoragePeers.TransferStates.InProgress,
                (int)StoragePeers.TransferStates.Complete);

            SQLiteCommand cmd = SQLiteCommandPool.Get(sql); 
            // The three parameters are bound once and the loop only changes their values. Every
            // peer in the batch therefore gets the same LastReceivedDate, taken before the loop
            // starts.
            SQLiteParameter param1 = SQLiteParameterPool.Get("$FragIncrement", DbType.Int32); 
            SQLiteParameter param2 = SQLiteParameterPool.Get("$StorageName", DbType.String); 
            SQLiteParameter param3 = SQLiteParameterPool.Get("$LastReceivedDate", DbType.DateTime); 
            param3.Value = DateTime.Now;
            cmd.Parameters.Add(param1);
            cmd.Parameters.Add(param2);
            cmd.Parameters.Add(param3);

            try
            {
                // One write connection covers the whole batch; an empty sequence still opens it
                // but runs nothing. The finally block frees the command even if enumeration or
                // execution throws.
                using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
                    foreach (var peerAndFragCount in peersAndFrags)
                    {
                        param2.Value = peerAndFragCount.Key;
                        param1.Value = peerAndFragCount.Value;
                        db.ExecuteNonQuery(cmd);
                    }
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

        }

		#region MapData

		public override void MapData(DataRow dr)
		{
            if (dr != null)
            {
                // base.MapData runs first for the fields BaseRecord keeps. A null row leaves the
                // ResetObject values.
                base.MapData(dr);
                this.StorageName = Convert.ToString(dr["StorageName"]);
                this.RequestComplete = Convert.ToDateTime(dr["RequestComplete"]);
                this.DownloadComplete = Convert.ToDateTime(dr["DownloadComplete"]);
                this.TransferMode = (TransferModes)Convert.ToInt32((dr["TransferMode"]));
                this.TransferState = (TransferStates)Convert.ToInt32(dr["TransferState"]);
                this.TotalFrags = Convert.ToInt32(dr["TotalFrags"]);
                this.FragsReceived = Convert.ToInt32(dr["FragsReceived"]);
                this.LastContactAttempt = Convert.ToDateTime(dr["LastContactAttempt"]);
                this.JunkPackagesReceived = Convert.ToInt32(dr["JunkPackagesReceived"]);
                this.LastReceivedDate = Convert.ToDateTime(dr["LastReceivedDate"]);
                this.ConsecutiveFails = Convert.ToInt32(dr["ConsecutiveFails"]);
				RelayOnly = Convert.ToBoolean(Convert.ToInt32(dr["RelayOnly"]));
            }
		}

		#endregion
		#region ResetObject

		public override void ResetObject()
		{
			base.ResetObject();
			this.StorageName = string.Empty;
			// Unset dates start at the earliest date the current culture's calendar supports,
			// while LastReceivedDate starts at the current time.
			this.RequestComplete = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			this.DownloadComplete = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			this.TransferMode = TransferModes.Null;
			this.TransferState = TransferStates.Null;
			this.TotalFrags = -1;
			this.FragsReceived = 0;
			this.LastContactAttempt = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			this.JunkPackagesReceived = 0;
			this.LastReceivedDate = DateTime.Now;
			this.ConsecutiveFails = 0;
			RelayOnly = false;
		}

		#endregion

		#region PrivateHelpers

		/// <summary>
		/// Builds The sqlite command object
		/// </summary>
		SQLiteCommand BuildCommand(SQLiteCommand cmd)
		{
			SQLiteParameter param;
			// Each date parameter is added only when its name appears in the command text, which
			// lets Insert and Update share this helper. Each parameter comes from
			// SQLiteParameterPool.
			if (cmd.CommandText.Contains("$RequestComplete")){
				param = SQLiteParameterPool.Get("$RequestComplete", DbType.DateTime);
                param.Value = RequestComplete;
                cmd.Parameters.Add(param);
			}
			if (cmd.CommandText.Contains("$DownloadComplete"))
			{
                param = SQLiteParameterPool.Get("$DownloadComplete", DbType.DateTime);
                param.Value = DownloadComplete;
                cmd.Parameters.Add(param);
			}
			if (cmd.CommandText.Contains("$LastContactAttempt"))
			{
                param = SQLiteParameterPool.Get("$LastContactAttempt", DbType.DateTime);
                param.Value = LastContactAttempt;
                cmd.Parameters.Add(param);
			}
			if (cmd.CommandText.Contains("$LastReceivedDate"))
			{
                param = SQLiteParameterPool.Get("$LastReceivedDate", DbType.DateTime);
                param.Value = LastReceivedDate;
                cmd.Parameters.Add(param);
			}
			return cmd;
		}

		#endregion
	}
}
