/*
 * Represents one row of the restore requests table and moves it between memory and the restore
 * SQLite database. A record starts from the ResetObject defaults and is then filled in one of two
 * ways: from constructor arguments for a new request, or from a DataRow through MapData for a
 * stored one. Insert writes the whole row using a mix of formatted literals and bound parameters.
 * UpdateSuspendTransfer, SetCancelled and SetPackagingComplete change one flag in memory and then
 * in every row sharing RestoreRequestID. The static entry points reset a corrupt database through
 * RestoreDatabase.ResetDB and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SOLROTIA.Database.Schema;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Database.Restore;
using System.Data.SQLite;
using SOLROTIA.Database.Restore.Schema;
using SOLROTIA.Logging;
using SOLROTIA.Common;
using SOLROTIA.Database.Backup;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Record
{
	public class RestoreRequestRecord : BaseRecord
	{
		#region Object

		#region Data

		/// <summary>
		/// Stored as integers in RequestTypeID. MapData casts the stored number back without a
		/// range check, so an unknown number gives an unnamed enum value.
		/// </summary>
		public enum RequestTypes
		{
			GetAll = 1,
			GetJustThese = 2,
			GetAllExcept = 3
		}

		public Guid DestinationMachineName
		{ get; private set; }
		public Guid SourceMachineName
		{ get; private set; }
		public RequestTypes RequestType
		{ get; private set; }
		public bool Cancelled
		{ get; private set; }
		public bool SuspendTransfer
		{ get; private set; }
		public bool PackagingComplete
		{ get; private set; }
		public string DBDrive
		{ get; private set; }
		public Guid DBName
		{ get; private set; }
		public int DBRowID
		{ get; private set; }
		/// <summary>
		/// FileList and ChunkList share the single FileList column. Insert writes FileList when it
		/// has entries and ChunkList otherwise, and MapData fills whichever one the blob parses as.
		/// </summary>
		public PersistedGUIDList FileList
		{ get; private set; }
		public ChunkDescriptionList ChunkList
		{ get; set; }

        /// <summary>
        /// Built from ChunkList on first read and cached in _chunksHashSet. Reassigning ChunkList
        /// later does not rebuild it, so the set reflects the list as it was at first access.
        /// Entries that ChunkDescription equality treats as equal collapse to one.
        /// </summary>
        public HashSet<ChunkDescription> ChunksHashSet
        {
            get
            {
                if (_chunksHashSet == null)
                {
                    _chunksHashSet = new HashSet<ChunkDescription>();

                    foreach (ChunkDescription cd in ChunkList)
                    {
                        _chunksHashSet.Add(cd);
                    }
                }

                return _chunksHashSet;
            }
        }


        private HashSet<ChunkDescription> _chunksHashSet;

		public DateTime Date
		{ get; set; }
		public int RestoreRequestID
		{ get; set; }

		public bool ForceRelay
		{ get; set; }

		/// <summary>
		/// True while DBRowID still holds the -1 set by ResetObject; only MapData assigns it any
		/// other value.
		/// </summary>
		public bool IsRowIDDefault
		{ get { return DBRowID == -1; } }

		#endregion

		#region Parsing

		/// <summary>
		/// A separate schema instance from the one passed to the base constructor; it supplies the
		/// table name and column list for the SQL built in this class.
		/// </summary>
		private Database.Schema.RestoreRequestsSchema Schema = new Database.Schema.RestoreRequestsSchema();

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new object
		/// </summary>
		public RestoreRequestRecord() : base(new RestoreRequestsSchema(), LogKey.RestoreDatabaseError)
		{
			ResetObject();
		}
		/// <summary>
		/// Opens an existing object
		/// </summary>
		/// <param name="dr"></param>
		public RestoreRequestRecord(DataRow dr)
			: this()
		{
			// MapData runs after this() has applied ResetObject, so a null row leaves every
			// default in place.
			MapData(dr);
		}
		/// <summary>
		/// The list goes to ChunkList whatever requestTypes is. DBName, DBRowID, Date and the three
		/// flags keep their ResetObject values.
		/// </summary>
		public RestoreRequestRecord(Guid destMachine, Guid sourceMachine, RequestTypes requestTypes, ChunkDescriptionList excludeList, int restoreRequestID, bool relayOnly)
			: this()
		{
			DestinationMachineName = destMachine;
			SourceMachineName = sourceMachine;
			RequestType = requestTypes;
			this.ChunkList = excludeList;
			this.RestoreRequestID = restoreRequestID;
			ForceRelay = relayOnly;
		}

		/// <summary>
		/// Builds a GetJustThese request and inserts it at once. If a SQLiteException marks the
		/// database as bad, the error is logged and the restore database is deleted and recreated,
		/// so the row is not kept. The exception is rethrown in every case.
		/// </summary>
		public static void AddGetJustTheseChunk(Guid destMachine, Guid sourceMachine, ChunkDescriptionList includeList, int restoreRequestID, bool relayOnly)
		{
			try
			{
				RestoreRequestRecord rec = new RestoreRequestRecord(destMachine, sourceMachine, RequestTypes.GetJustThese, includeList, restoreRequestID, relayOnly);
				rec.Insert();
			}
			catch (SQLiteException e)
			{
				if (SQLiteErrorCodeInterpreter.IsBadDatabase(e.ResultCode))
				{
					LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.RestoreError, "RestoreDatabase corrupt. Try to repair", e);
					RestoreDatabase.ResetDB();
				}
				throw e;
			}
		}

		#endregion

		#endregion

		#region Methods

		public override bool Delete()
		{
			// Removes every row for this destination machine, not only this request; returns true
			// when at least one row was deleted.
			string sqlDelete = string.Format("DELETE FROM {0} WHERE DestinationMachineName = '{1}'", Schema.TableName, DestinationMachineName.ToString());

			using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
			{
				return db.ExecuteNonQuery(sqlDelete) > 0;
			}
		}


		public override int Insert()
		{
			// Placeholders {1} to {8} and the $ parameters must follow the order of
			// Schema.Columns. Guids go in quoted, RequestType as its number, and ForceRelay as 0
			// or 1.
			string stm = string.Format("INSERT INTO {0} ({1}) VALUES ({2}, '{3}', '{4}', {5}, $Cancelled, $SuspendTransfer, $PackagingComplete, $DBDrive, '{6}', {7}, $FileList, $Date, {8})",
				Schema.TableName, Schema.Columns, RestoreRequestID, DestinationMachineName.ToString(), SourceMachineName.ToString(), (int)RequestType, DBName, DBRowID, Convert.ToInt32(ForceRelay));

			using (RestoreDatabase db = RestoreDatabase.OpenForWrite())
			{
				SQLiteCommand cmd = SQLiteCommandPool.Get(stm);
				// A non-empty FileList wins. Otherwise ChunkList's bytes are written, even when
				// ChunkList is also empty.
				if (FileList.Count > 0)
					cmd.Parameters.Add(GetSqlParam(DbType.Binary, "$FileList", FileList.GetObjectBytes()));
				else
				{
					cmd.Parameters.Add(GetSqlParam(DbType.Binary, "$FileList", ChunkList.GetObjectBytes()));
				}
				cmd.Parameters.Add(GetSqlParam(DbType.Boolean, "$Cancelled", Cancelled));
				cmd.Parameters.Add(GetSqlParam(DbType.Boolean, "$SuspendTransfer", SuspendTransfer));
				cmd.Parameters.Add(GetSqlParam(DbType.Boolean, "$PackagingComplete", PackagingComplete));
				cmd.Parameters.Add(GetSqlParam(DbType.String, "$DBDrive", DBDrive));
				cmd.Parameters.Add(GetSqlParam(DbType.DateTime, "$Date", Date));
				// The value from RestoreDatabase.ExecuteInsert is returned unchanged.
				int retval = db.ExecuteInsert(cmd);
				SQLiteCommandPool.Free(cmd); 
				return retval;
			}
		}

		public void UpdateSuspendTransfer(bool suspend)
		{
			// The in-memory flag changes before the write, so it is already set if the update
			// throws.
			this.SuspendTransfer = suspend;

			#region SQL

			// Matches on RestoreRequestID alone, so a record still holding the default -1 updates
			// any rows stored with -1.
			string sql = String.Format("UPDATE {0} SET SuspendTransfer = $SuspendTransfer WHERE RestoreRequestID = {1}", Schema.TableName, RestoreRequestID);
			#endregion

            using (var db = RestoreDatabase.OpenForWrite())
            {
			    SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
			    cmd.Parameters.Add(GetSqlParam(System.Data.DbType.Boolean, "$SuspendTransfer", suspend));
			    db.ExecuteNonQuery(cmd);
			    SQLiteCommandPool.Free(cmd);
            }
		}

		public void SetCancelled()
		{
			// Same order as UpdateSuspendTransfer: memory first, then every row with this
			// RestoreRequestID. The affected row count is ignored.
			Cancelled = true;
			#region SQL

			string sql = String.Format("UPDATE {0} SET Cancelled = $Cancelled WHERE RestoreRequestID = {1}", Schema.TableName, RestoreRequestID);

			#endregion

            using (var db = RestoreDatabase.OpenForWrite()) 
            {
                SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
                cmd.Parameters.Add(GetSqlParam(System.Data.DbType.Boolean, "$Cancelled", true));
                db.ExecuteNonQuery(cmd);
                SQLiteCommandPool.Free(cmd);
            }
		}

		public void SetPackagingComplete()
		{
			this.PackagingComplete = true;
			#region SQL

			string sql = String.Format("UPDATE {0} SET PackagingComplete = $PackagingComplete WHERE RestoreRequestID = {1}", Schema.TableName, RestoreRequestID);
			#endregion

            using (var db = RestoreDatabase.OpenForWrite()) 
            {
                SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
                cmd.Parameters.Add(GetSqlParam(System.Data.DbType.Boolean, "$PackagingComplete", true));
               	db.ExecuteNonQuery(cmd);
                SQLiteCommandPool.Free(cmd);
            }
		}

        #endregion

        #region Static Methods

        /// <summary>
        /// Reads at most one row through a read connection, which is disposed before the row is
        /// mapped; returns null when nothing matches. Corruption handling is the same as in
        /// AddGetJustTheseChunk.
        /// </summary>
        public static RestoreRequestRecord SelectByRestoreRequestID(int restoreRequestID)
        {
            try
            {
                Database.Schema.RestoreRequestsSchema schema = new Database.Schema.RestoreRequestsSchema();
                string sql = string.Format("SELECT {0} FROM {1} WHERE RestoreRequestID={2}", schema.Columns, schema.TableName, restoreRequestID);

                RestoreRequestRecord rec = null;
                DataRow r = null;
                using (SOLROTIA.Database.Restore.RestoreDatabase db = Database.Restore.RestoreDatabase.OpenForRead())
                {
                    r = db.ExecuteRowQuery(sql);

                }
                if (r != null)
                    rec = new RestoreRequestRecord(r);
                return rec;
            }
            catch (SQLiteException e)
            {
                if (SQLiteErrorCodeInterpreter.IsBadDatabase(e.ResultCode))
                {
                    LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.RestoreError, "RestoreDatabase corrupt. Try to repair", e);
                    RestoreDatabase.ResetDB();
                }
                throw e;
            }
        }

		

		#endregion

		#region Overrides

		#region MapData

		public override void MapData(DataRow dr)
		{
			if (dr != null)
			{
				this.RestoreRequestID = Convert.ToInt32(dr["RestoreRequestID"]);
				// Guids are parsed from their stored text; malformed text throws FormatException.
				this.DestinationMachineName = new Guid(dr["DestinationMachineName"].ToString());
				this.SourceMachineName = new Guid(dr["SourceMachineName"].ToString());
				this.RequestType = (RequestTypes)Convert.ToInt32(dr["RequestTypeID"]);
				this.Cancelled = Convert.ToBoolean(dr["Cancelled"]);
				this.SuspendTransfer = Convert.ToBoolean(dr["SuspendTransfer"]);
				this.PackagingComplete = Convert.ToBoolean(dr["PackagingComplete"]);
				this.DBDrive = dr["DBDrive"].ToString();
                this.DBName = new Guid(dr["DBName"].ToString());
				this.DBRowID = Convert.ToInt32(dr["DBRowID"]);
				byte[] fileList = dr["FileList"] as byte[];
                try
                {
                    // The blob is tried as a ChunkDescriptionList first; if Initialize throws, it
                    // is read as a PersistedGUIDList instead. In that case ChunkList stays the new
                    // list created just before the failed call.
                    this.ChunkList = new ChunkDescriptionList();
                    this.ChunkList.Initialize(fileList);
                }
                catch
                {//added for restore request object fillability change
                    this.FileList = new PersistedGUIDList();
                    this.FileList.Initialize(fileList);
                } 				
				// Parsed from the column's string form with DateTime.Parse, which follows the
				// current culture.
				this.Date = DateTime.Parse(dr["Date"].ToString());
				// Read as an integer first, so any nonzero value becomes true.
				ForceRelay = Convert.ToBoolean(Convert.ToInt32(dr["RelayOnly"]));
			}
		}

		#endregion

		#region ResetObject

		public override void ResetObject()
		{
			RestoreRequestID = -1;//it has not been saved
			DestinationMachineName = new Guid();
			SourceMachineName = new Guid();
			RequestType = RequestTypes.GetAll;
			Cancelled = false;
			SuspendTransfer = false;
			PackagingComplete = false;
			DBDrive = "";
            DBName = new Guid();
			DBRowID = -1;
			FileList = new PersistedGUIDList();
			ChunkList = new ChunkDescriptionList();
			// A new request carries the time the object was built, not the time it was inserted.
			Date = DateTime.Now;
			ForceRelay = false;
		}

		#endregion

		#endregion
	}
}
