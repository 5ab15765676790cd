/*
 * Maps rows of the ProtectedFiles table, joined to Drives for the drive letter and volume serial
 * number, to and from in-memory records, and maintains the Directories and ProtectedFileLineage
 * tables that link each file to its ancestor folders. Setting FullPath splits off the
 * two-character drive, keeps the rest as SourceName with a case-insensitive hash, and looks up the
 * volume serial number. The path selects then find rows by that hash plus the serial number, not
 * by SourceName text. Single inserts and updates format most values into SQL text and bind dates
 * and numbers through BuildCommand. The bulk inserts instead reuse one command prepared by
 * InitializeCommand and filled per record by AssignData. Each bulk insert then calls
 * EstablishLineage for every record in a second pass, and InitializeLineage does the same for rows
 * the lineage table has not caught up with.
 */
using System;
using Convert = System.Convert;
using System.Data;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using SqlTypes = System.Data.SqlTypes;
using System.Collections.Generic;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Common.Computer;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Paging;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Database.Lineage;
using SOLROTIA.Database.Schema;
using SOLROTIA.Logging;
using SOLROTIA.IO;
using SOLROTIA.Shared;

namespace SOLROTIA.Database.Backup.Record
{
	/// <summary>
	/// Represents a protected source file record in the backup database.
	/// </summary>
	public class ClientSourceFile : BaseRecord, IDBData
	{
		#region Properties
		/// <summary>
		/// Hash of the lower-cased SourceName
		/// </summary>
		private Int64 SourceNameHash { get; set; }

		/// <summary>
		/// Path relative to the root of the drive (excludes drive name)
		/// </summary>
		public string SourceName { get; private set; }		// ex: "\\dir1a\dir2a.txt"

		/// <summary>
		/// Do not use outside of the class.
		/// </summary>
		private string _fullPath = "";		// ex: "f:\\dir1a\dir2\file.txt"

		/// <summary>
		/// Drive letter only
		/// </summary>
		private string Drive { get; set; }

		/// <summary>
		/// Drive letter and rooted path
		/// </summary>
		public string FullPath
		{
			get
			{
				return _fullPath;
			}
			// This setter is the only place that recomputes SourceName, SourceNameHash, Drive and
			// DriveVSN together. MapData assigns _fullPath directly and so skips both the hash and
			// the volume lookup.
			set
			{
				_fullPath = value;
				// A value of two characters or fewer only replaces _fullPath. The empty string
				// ResetObject assigns is one such value, and it leaves SourceName, Drive and
				// DriveVSN as they were.
				if( _fullPath.Length > 2 )
				{
					// For "f:\dir\file.txt", SourceName becomes "\dir\file.txt" and Drive becomes
					// "f:". The hash is taken without the drive, so the same path hashes alike
					// under any letter, and only the serial number tells drives apart.
					SourceName = _fullPath.Substring(2);
					SetSourceNameHash();

					// DriveVSN is read from the drive root, for example "f:" + "\" gives "f:\",
					// and it replaces any serial number loaded earlier.
					Drive = _fullPath.Substring(0, 2);

					// use drive letter to get Volume Serial Number
					DriveVSN = LifeboatDrive.GetVolumeSerialNumber(Drive + "\\");
				}
			}
		}

		/// <summary>
		/// Holds the file reference number as the signed 64-bit value that MapData reads from the
		/// FRN column and that AssignData and Insert write back.
		/// </summary>
		private Nullable<Int64> _frn = null;
		public Nullable<UInt64> FRN
		{
			get
			{
				if (_frn.HasValue)
				{
					// GetBytes followed by ToUInt64 reinterprets the same 64 bits without a range
					// check, so a stored -1 comes back as 18446744073709551615.
					var tmp = BitConverter.GetBytes(_frn.Value);
					return BitConverter.ToUInt64(tmp, 0);
				}
				return new Nullable<UInt64>();
			}
			set
			{
				if (value.HasValue)
				{
					// This is the reverse reinterpretation: UInt64.MaxValue is kept as -1, so any
					// unsigned value fits the signed column and the getter returns it unchanged.
					var tmp = BitConverter.GetBytes(value.Value);
					_frn = BitConverter.ToInt64(tmp, 0);
				}
				else
					_frn = new Nullable<Int64>();
			}
		}

		/// <summary>
		/// Hash value of the source file.
		/// </summary>
		public string ContentHash { get; set; }

		/// <summary>
		/// Hash type to be applied to the source file.
		/// </summary>
		public HashType ContentHashType { get; set; }

		/// <summary>
		/// ContentHashType casted to integer, for storage in the database
		/// </summary>
		private int ContentHashTypeId
		{
			get
			{
				// Convert.ToInt32 on an enum yields its underlying number, and that number is what
				// the SourceHashTypeId column stores.
				return Convert.ToInt32(ContentHashType);
			}
		}

		/// <summary>
		/// Blindly generated name of the file as it resides in the Storage folder
		/// </summary>
		public Guid StorageName { get; set; }

		/// <summary>
		/// Alias assigned to the source file (default alias is AliasName in the config file)
		/// </summary>
		public string AliasName { get; set; }

		/// <summary>
		/// Number of splits that were created
		/// </summary>
		public int SplitCount { get; set; }

		/// <summary>
		/// Number of sources that were created
		/// </summary>
		public int SourceCount { get; set; }

		/// <summary>
		/// Number of erasures that were created
		/// </summary>
		public int ErasureCount { get; set; }

		/// <summary>
		/// Date on which the acquire occurred. Consider using BaseRecord.DateModified.
		/// </summary>
		public DateTime DateAcquired { get; set; }

		/// <summary>
		/// Date on which compression occurred
		/// </summary>
		public DateTime DateCompressed { get; set; }

		/// <summary>
		/// Date on which encryption occurred
		/// </summary>
		public DateTime DateEncrypted { get; set; }

		/// <summary>
		/// Date on which the file was merged back into its original form
		/// </summary>
		public DateTime DateMerged { get; set; }

		/// <summary>
		/// Date on which splitting occurred
		/// </summary>
		public DateTime DateSplit { get; set; }

		/// <summary>
		/// Date on which erasuring occurred. Erasures do not make sense outside the context of their sources.
		/// </summary>
		public DateTime DateErasured { get; set; }

		/// <summary>
		/// Date on which all parts pack were transfered and the file protecting pack was deleted.
		/// </summary>
		public DateTime DatePackaged { get; set; }

		/// <summary>
		/// File state associated with this file
		/// </summary>
		public FileState FileState { get; set; }

		/// <summary>
		/// Last time the file state was changed
		/// </summary>
		public DateTime FileStateModifiedDate { get; set; }

		/// <summary>
		/// VSN
		/// </summary>
		public string DriveVSN { get; private set; }

		/// <summary>
		/// DB ID for the drive
		/// </summary>
		public int DriveID { get; private set; }

		/// <summary>
		/// File's size in bytes
		/// </summary>
		public Int64 SizeBytes { get; set; }

		/// <summary>
		/// Last file system file date/time at the time we read it
		/// </summary>
		public DateTime LastWriteDate { get; set; }

		/// <summary>
		/// Server processing file status for this file
		/// </summary>
		public ProcessState ProcessState { get; set; }

		/// <summary>
		/// Last time the process state was changed
		/// </summary>
		public DateTime ProcessStateModifiedDate { get; set; }

		/// <summary>
		/// Reliability (decay) rating of the file
		/// </summary>
		public int ReliabilityRating { get; set; }

		/// <summary>
		/// Last time the decay rating was changed
		/// </summary>
		public SqlTypes.SqlDateTime ReliabilityRatingModifiedDate { get; set; }

		/// <summary>
		/// When this file became fully protected.
		/// </summary>
		public SqlTypes.SqlDateTime FirstTimeProtectedDate { get; set; }

		/// <summary>
		/// Compression type used for this source file.
		/// </summary>
		public CompressionType CompressionType { get; set; }
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public ClientSourceFile()
			: base(new ClientSourceFilesSchema(), LogKey.ProtectedFilesTrace)
		{
			// Every instance starts from the ResetObject defaults, so any column a later MapData
			// does not set keeps a known value.
			ResetObject();
		}

		public ClientSourceFile(DataRow dr)
			: this()
		{
			// The row must carry the schema columns plus Letter and DriveVSN, as the SELECT
			// statements below provide, because MapData indexes both of them.
			MapData(dr);
		}
		#endregion

		#region Static Methods
		/// <summary>
		/// Returns the matching row as a record, or null when no row matches or SQLite fails. A
		/// failure is logged together with the SQL text and is not rethrown.
		/// </summary>
		public static ClientSourceFile SelectByStorageName(string storageName, OperationCanceller canceller)
		{
			SchemaDefinition thisSchema = new ClientSourceFilesSchema();
			// The INNER JOIN means a file whose DriveId has no Drives row is not found, even if
			// its StorageName matches.
			string sql = string.Format
			   ("SELECT pfr.{0}, Letter, VSN as DriveVSN FROM ProtectedFiles pfr INNER JOIN Drives d ON d.Id = pfr.DriveId WHERE StorageName = '{1}'"
				, thisSchema.Columns, DBHelper.SqlEncode(storageName)
			);

			ClientSourceFile leg = null;
			try
			{
				leg = GetProtectedFilesRecord(sql, canceller);
			}
			catch (SQLiteException e)
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, string.Format("Failure in ProtectedFiles.SelectByStorageName - SQL = {0}", sql), e);
			}
			return leg;
		}

		public static ClientSourceFile SelectByFullPath(
			string fullPath, string vsn, OperationCanceller canceller, params FileState[] states
		)
		{
			// For "c:\dir\a.txt" the second element is "\dir\a.txt", the same text the FullPath
			// setter keeps as SourceName, so its hash can match SourceNameHash. A path without ':'
			// has no second element, and indexing it throws IndexOutOfRangeException before any
			// query runs.
			string[] drivePathSplit = fullPath.Split(':');		// split driveletter prefix from file path portion

			SchemaDefinition thisSchema = new ClientSourceFilesSchema();

			// Rows are matched on the serial number, the path hash and any of the given file
			// states; the SourceName text is not compared. INDEXED BY makes SQLite use the hash
			// index, and SQLite rejects the statement if that index does not exist.
			string sql = string.Format
			   ("SELECT pfr.{0}, Letter, VSN as DriveVSN FROM ProtectedFiles pfr INDEXED BY IDX_ProtectedFiles_SourceNameHash INNER JOIN Drives d ON d.Id = pfr.DriveId WHERE VSN = '{1}' AND SourceNameHash = '{2}' AND FileStateID in ({3}) "
				, thisSchema.Columns, DBHelper.SqlEncode(vsn), CalcSourceNameHash(drivePathSplit[1])
				, QueryBuilder.GetCommaSeparatedList
				  (states.Select(s => (int)s))
			);

			ClientSourceFile leg = null;

			try
			{
				// Only one row is turned into a record; GetProtectedFilesRecord returns null when
				// the query yields none.
				leg = GetProtectedFilesRecord(sql, canceller);
			}
			catch (SQLiteException e)
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, string.Format("Failure in ProtectedFiles.SelectByFullPath - SQL = {0}", sql), e);
			}
			return leg;
		}

		public static List<ClientSourceFile> SelectByFullPaths(
			IEnumerable<string> fullPaths, string vsn, OperationCanceller canceller, params FileState[] states
		)
		{
			SchemaDefinition thisSchema = new ClientSourceFilesSchema();

			// Each path is reduced to the hash of its part after ':' and joined into an IN list.
			// "c:\a" and "d:\a" give the same hash, so the VSN condition alone separates drives.
			String list = QueryBuilder.GetCommaSeparatedList
			  (fullPaths.Select(fp => CalcSourceNameHash(fp.Split(':')[1])));

			string sql = string.Format
			   ("SELECT pfr.{0}, Letter, VSN as DriveVSN FROM ProtectedFiles pfr INDEXED BY IDX_ProtectedFiles_SourceNameHash INNER JOIN Drives d ON d.Id = pfr.DriveId WHERE VSN = '{1}' AND SourceNameHash in ({2}) AND FileStateID in ({3}) "
				, thisSchema.Columns, DBHelper.SqlEncode(vsn), list
				, QueryBuilder.GetCommaSeparatedList
				  (states.Select(s => (int)s))
			);

			List<ClientSourceFile> res = new List<ClientSourceFile>();

			try
			{
				// Every returned row becomes a new ClientSourceFile. An SQLite error from the
				// query is logged and the empty list is returned.
				DataTable dt = BackupHelper.ExecuteQuery(sql, canceller);

				foreach (DataRow dr in dt.Rows)
				{
					res.Add(new ClientSourceFile(dr));
				}
			}
			catch (SQLiteException e)
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, string.Format("Failure in ProtectedFiles.SelectByFullPath - SQL = {0}", sql), e);
			}
			return res;
		}

		/// <summary>
		/// Determines if a Client Source File exists by storage name in the ClientSourceFile database.
		/// </summary>
		/// <returns>
		/// True if the file exists. Otherwise false.
		/// </returns>
		public static bool ExistsByStorageName(string storageName, OperationCanceller canceller)
		{
			// A null name throws instead of producing a query; any other value is passed through
			// SqlEncode before it is placed inside the quotes.
			if (storageName == null)
				throw new NullStorageNameException();

			string sql = string.Format(@"SELECT 1 FROM ProtectedFiles WHERE StorageName = '{0}'",
				DBHelper.SqlEncode(storageName));
			bool result = false;

			try
			{
				// The result is false both when no row exists and when the query fails, because
				// the failure is only logged.
				result = BackupHelper.ExecuteExists(sql, canceller);
			}
			catch (SQLiteException e)
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, string.Format("Failure in ProtectedFiles.ExistsByStorageName - SQL = {0}", sql), e);
			}

			return result;
		}

		/// <summary>
		/// Fetches a single record for the given select statement
		/// </summary>
		private static ClientSourceFile GetProtectedFilesRecord(string sql, OperationCanceller canceller)
		{
			ClientSourceFile res = null;

			// The pooled command is freed even when the query throws. The SQLiteException then
			// reaches the calling Select method, which logs it.
			SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
			try
			{
				res = GetProtectedFilesRecord(cmd, canceller);
			}
			finally
			{
				SQLiteCommandPool.Free(cmd);
			}
			return res;
		}

		private static ClientSourceFile GetProtectedFilesRecord(SQLiteCommand cmd, OperationCanceller canceller)
		{
			ClientSourceFile res = null;
			// A null row means no match, and the method returns null without asking the pool for a
			// record.
			DataRow dr = BackupHelper.ExecuteRowQuery(cmd, canceller);
			if (dr != null)
			{
				res = ClientSourceFilePool.Get(dr);
			}
			return res;
		}
		#endregion

		#region Instance Methods

		/// <summary>
		/// Insert the current record into the database for the first time
		/// Returns the DB Id of the inserted record
		/// </summary>
		public override int Insert( )
		{
			// A well-formed FullPath contains exactly one ':'. "c:\a.txt" splits into "c" and
			// "\a.txt"; any other count logs an error and returns -1 without touching the
			// database.
			string[] driveSplit = FullPath.Split(':');
			if (driveSplit != null && driveSplit.Length == 2)
			{
				// The row comes from INSERT ... SELECT over Drives, so DriveID is the Id of the
				// Drives row whose VSN matches, and nothing is inserted when there is no such row.
				// Dates, size and the path hash are bound by BuildCommand, the other values are
				// formatted into the text, and FRN becomes the literal null when it has no value.
				string sql = string.Format(
					"INSERT INTO ProtectedFiles (SourceName, SourceNameHash, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, ErasureCount, DriveID, DateAcquired, DateCompressed, DateEncrypted, DateMerged, DateSplit, DateErasured, DatePackaged,FileStateID, FileStateModifiedDate, SizeBytes, LastWriteDate, ProcessStateID, ProcessStateModifiedDate, FRN) "
					+ "SELECT '{0}', $SourceNameHash, '{1}', {2}, '{3}', '{4}', {5}, {6}, {7}, Id, $DateAcquired, $DateCompressed, $DateEncrypted, $DateMerged, $DateSplit, $DateErasured, $DatePackaged, "
					+ "{8}, $FileStateModifiedDate, $SizeBytes, $LastWriteDate,  {9} , $ProcessStateModifiedDate, {11} FROM Drives WHERE VSN='{10}'",
				DBHelper.SqlEncode(SourceName), DBHelper.SqlEncode(ContentHash), ContentHashTypeId,
				StorageName.ToString(), DBHelper.SqlEncode(AliasName), SplitCount, SourceCount,
				ErasureCount, (int)FileState, (int)ProcessState, DBHelper.SqlEncode(DriveVSN), _frn.HasValue ? _frn.Value.ToString() : "null"
			);

				try
				{
					SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
					try
					{
						BuildCommand(cmd);
						// Id takes whatever ExecuteInsert returns; an SQLite error sets it to -1,
						// so callers see -1 for every failure path.
						Id = BackupHelper.ExecuteInsert(cmd, null);
					}
					finally
					{
						SQLiteCommandPool.Free(cmd);
					}
				}
				catch (SQLiteException e)
				{
					LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, string.Format ("Failure in ProtectedFiles.Insert - SQL = {0}", sql), e);
					Id = -1;
				}
			}
			else
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, string.Format("Malformed FullPath in ProtectedFiles.Insert - FullPath = {0}", FullPath),
					new ArgumentOutOfRangeException("FullPath"));

				Id = -1;
			}

			return Id;
		}

		/// <summary>
		/// Writes ReliabilityRating to the row with this StorageName and stamps the rating date
		/// with local time. Any exception is logged and swallowed.
		/// </summary>
		public void UpdateDecayRating(OperationCanceller canceller)
		{
			try
			{
				string sql = string.Format(@"UPDATE ProtectedFiles
SET  
DecayRating = $DecayRating, 
DecayRatingModifiedDate = DATETIME('now', 'localtime')  
WHERE StorageName = $StorageName", (int)ProcessState.ProcessComplete);

				SQLiteParameter daParam = SQLiteParameterPool.Get("$DecayRating", DbType.Int32);
				SQLiteParameter snParam = SQLiteParameterPool.Get("$StorageName", DbType.String);

				// A rating of zero or below is stored as NULL. For example, a rating of 0 is
				// written as NULL, and a later read turns it into -1.
				if (ReliabilityRating > 0)
					daParam.Value = ReliabilityRating;
				else
					daParam.Value = System.DBNull.Value;

				snParam.Value = StorageName;
				SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
				cmd.Parameters.Add(daParam);
				cmd.Parameters.Add(snParam);

				BackupHelper.ExecuteNonQuery(cmd, canceller);
			}
			catch (Exception e)
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Error updating decay rating", e);
			}
		}

		/// <summary>
		/// Insert the list of records within a transaction
		/// </summary>
		public static void BulkInsert(List<ClientSourceFile> list, OperationCanceller opCanceller)
		{
			// A null list is logged and ignored, and an empty list does nothing. Otherwise the
			// records are inserted first and their lineage is built afterwards.
			if (list == null)
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Invalid list", new NullReferenceException());
				return;
			}

			if (list.Count > 0)
			{
				try
				{
					// prepared statement - sqlite has performance problems with literal statements
					string sql = "INSERT INTO ProtectedFiles (SourceName, SourceNameHash, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, ErasureCount, DriveID, "
						+ "DateAcquired, DateCompressed, DateEncrypted, DateMerged, DateSplit, DateErasured, DatePackaged, "
						+ "FileStateID, FileStateModifiedDate, SizeBytes, LastWriteDate, ProcessStateID, ProcessStateModifiedDate, CompressionType, FRN) "
						+ "select $SourceName, $SourceNameHash, $SourceHash, $SourceHashTypeId, $StorageName, $AliasName, $SplitCount, $SourceCount, $ErasureCount, Id, $DateAcquired, $DateCompressed, $DateEncrypted, $DateMerged, $DateSplit, $DateErasured, $DatePackaged, "
						+ "$FileStateID, $FileStateModifiedDate, $SizeBytes, $LastWriteDate,$ProcessStateID, $ProcessStateModifiedDate, $CompressionType, $FRN  "
						+ "FROM Drives WHERE VSN=$DriveVSN LIMIT 1; SELECT last_insert_rowid()";

					// The command is built once and only its parameter values change per record.
					// The trailing SELECT last_insert_rowid() makes ExecuteScalar return the id
					// SQLite assigned, and that value is cast to int.
					SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
					try
					{
						InitializeCommand(cmd);

						// Every insert goes through one write connection. It is disposed before
						// the lineage pass opens its own database.
						using (BackupDatabase b = BackupDatabase.OpenForWrite(opCanceller))
						{
							foreach (ClientSourceFile line in list)
							{
								// Cancellation stops further inserts; records already inserted
								// keep their new ids.
								if (opCanceller.IsCancellationPending)
									break;

								try
								{
									AssignData(line, cmd);
									line.Id = (int)b.ExecuteScalar(cmd);
								}
								catch (SQLiteException sqlScEx)
								{
									// A constraint violation is logged as a warning and that
									// record is passed over. Any other SQLite error is rethrown,
									// ends the loop and is logged by the outer catch, which also
									// skips the lineage pass.
									if (sqlScEx.ResultCode == SQLiteErrorCode.Constraint)
										LANVADEXLogger.Warn(LogKey.ProtectedFilesTrace, "Constraint voilation during bulk insert.", sqlScEx);
									else
										throw;
								}
							}
						}

						// Lineage is built in a second pass over the whole list, using the ids set
						// in the loop above, after the insert connection has closed.
						using (LineageDatabase lDb = LineageDatabase.OpenForWrite())
						{
							foreach (ClientSourceFile line in list)
							{
								EstablishLineage(lDb, line);
							}
						}
					}
					finally
					{
						SQLiteCommandPool.Free(cmd);
					}
				}
				catch (SQLiteException sqlEx)
				{
					LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Database failure", sqlEx);
				}
			}
		}

		/// <summary>
		/// Works like BulkInsert but opens the database for rebuild and also writes DecayRating,
		/// DecayRatingModifiedDate and FirstTimeProtectedDate. AssignData turns a rating of -1 or a
		/// null date into NULL for those columns.
		/// </summary>
		public static void BulkInsertForRebuild(List<ClientSourceFile> list, OperationCanceller opCanceller)
		{
			if (list == null)
			{
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Invalid list", new NullReferenceException());
				return;
			}

			if (list.Count > 0)
			{
				try
				{
					// prepared statement - sqlite has performance problems with literal statements
					string sql = "INSERT INTO ProtectedFiles (SourceName, SourceNameHash, SourceHash, SourceHashTypeId, StorageName, AliasName, SplitCount, SourceCount, ErasureCount, DriveID, "
						+ "DateAcquired, DateCompressed, DateEncrypted, DateMerged, DateSplit, DateErasured, DatePackaged, "
						+ "FileStateID, FileStateModifiedDate, SizeBytes, LastWriteDate, ProcessStateID, ProcessStateModifiedDate, CompressionType, FRN, DecayRating, DecayRatingModifiedDate, FirstTimeProtectedDate) "
						+ "select $SourceName, $SourceNameHash, $SourceHash, $SourceHashTypeId, $StorageName, $AliasName, $SplitCount, $SourceCount, $ErasureCount, Id, $DateAcquired, $DateCompressed, $DateEncrypted, $DateMerged, $DateSplit, $DateErasured, $DatePackaged, "
						+ "$FileStateID, $FileStateModifiedDate, $SizeBytes, $LastWriteDate,$ProcessStateID, $ProcessStateModifiedDate, $CompressionType, $FRN, $DecayRating, $DecayRatingModifiedDate, $FirstProtectedDate  "
						+ "FROM Drives WHERE VSN=$DriveVSN LIMIT 1; SELECT last_insert_rowid()";

					SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
					try
					{
						InitializeCommand(cmd);

						using (BackupDatabase b = BackupDatabase.OpenForRebuild(opCanceller))
						{
							foreach (ClientSourceFile line in list)
							{
								if (opCanceller.IsCancellationPending)
									break;

								try
								{
									AssignData(line, cmd);
									line.Id = (int)b.ExecuteScalar(cmd);
								}
								catch (SQLiteException sqlScEx)
								{
									if (sqlScEx.ResultCode == SQLiteErrorCode.Constraint)
										LANVADEXLogger.Warn(LogKey.ProtectedFilesTrace, "Constraint voilation during bulk insert.", sqlScEx);
									else
										throw;
								}
							}
						}

						using (LineageDatabase lDb = LineageDatabase.OpenForWrite())
						{
							foreach (ClientSourceFile line in list)
							{
								EstablishLineage(lDb, line);
							}
						}
					}
					finally
					{
						SQLiteCommandPool.Free(cmd);
					}
				}
				catch (SQLiteException sqlEx)
				{
					LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Database failure", sqlEx);
				}
			}
		}

		/// <summary>
		/// Delete files that were aborted mid resume
		/// </summary>
		public static void DeleteCorruptResumedFiles()
		{
			try
			{
				// remove resumed files that were interrupted before completion so they don't show up on the list as valid files
				string sql = "DELETE FROM ProtectedFiles WHERE ProcessStateID = 3 AND DatePackaged < '2000-01-01'";
				// Both conditions are fixed in the SQL text. An error of any kind is swallowed, so
				// a failure leaves the rows in place without a log entry.
				BackupHelper.ExecuteNonQuery(sql, null);
			}
			catch { }
		}

		/// <summary>
		/// Call after package migration to clean up in case of a bad shutdown.
		/// </summary>
		public static void DeleteBadErasuredFiles()
		{
			try
			{
				// remove files with a decay rating above 100
				string sql = "DELETE FROM ProtectedFiles WHERE DecayRating > 100";
				// An error of any kind is swallowed here as well.
				BackupHelper.ExecuteNonQuery(sql, null);
			}
			catch { }
		}

		/// <summary>
		/// Call once after boot to update lineage table.
		/// </summary>
		public static void InitializeLineage(OperationCanceller oc)
		{
			// this could get very slow!
			long protectedFilesMax = BackupHelper.ExecuteScalar("SELECT COALESCE(MAX(ID), 0) from ProtectedFiles", oc);
			// Both maxima fall back to 0 on empty tables. Two empty tables therefore compare
			// equal, and no work is done.
			long lineageMax = LineageHelper.ExecuteScalar("SELECT COALESCE(MAX(FileID), 0) from ProtectedFileLineage");

			SchemaDefinition thisSchema = new ClientSourceFilesSchema();

			string l = string.Format(
				"SELECT pfr.{0},Letter, VSN as DriveVSN FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId",
				thisSchema.Columns
			);

			// Reads only the files whose ids are above the highest id already in the lineage
			// table. For example, ProtectedFiles max 5200 against lineage max 5000 reads ids 5001
			// to 5200.
			string s = string.Format(
				"SELECT pfr.{0},Letter, VSN as DriveVSN FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId WHERE pfr.ID > {1}",
				thisSchema.Columns, lineageMax
			);

			if (lineageMax != protectedFilesMax)
			{
				int i = 0;
				DataTable dt = new DataTable();

				using (BackupDatabase cfdb = BackupDatabase.OpenForRead(oc))
				{
					// When the gap exceeds 10000 ids, every file is reread instead. For example,
					// max 20000 against lineage 3000 loads all rows, and rows already linked pass
					// through EstablishLineage's INSERT OR IGNORE statements again.
					if (protectedFilesMax - lineageMax > 10000) // lineage is very sparsely populated
						dt = cfdb.ExecuteQuery(l);
					else
						dt = cfdb.ExecuteQuery(s);
				}	// forget the client source files database quick!

				// The backup database is closed before the lineage database opens for writing, so
				// the two are never held open together here.
				using (LineageDatabase db = LineageDatabase.OpenForWrite())
				{
					foreach (DataRow dr in dt.Rows)
					{
						EstablishLineage(db, new ClientSourceFile(dr));

						// The test reads i before it is incremented, so the pause runs on rows 0,
						// 80, 160 and so on, starting with the very first row.
						if (i++ % 80 == 0)
							EngineState.PerfWait(257, "Update lineage.", oc);
					}
				}
			}
		}

		/// <summary>
		/// Call for each inserted file except during recovery.
		/// </summary>
		public static void EstablishLineage(LineageDatabase db, ClientSourceFile csf)
		{
			// Each directory level runs three statements. The first adds the directory if it is
			// new, the second links the file to it at the given depth, and the third returns the
			// directory's id, which becomes the parent of the next level.
			string sql = "INSERT OR IGNORE INTO Directories (DriveID, Path, ParentID) VALUES ($DriveID, $Path, $ParentID); "
				+ "INSERT OR IGNORE INTO ProtectedFileLineage (FileID, DirectoryID, Depth) SELECT $FileID, ID, $Depth FROM Directories WHERE Path = $Path; "
				+ "SELECT ID FROM Directories WHERE Path = $Path";

			SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
			SQLiteParameter fileIDParam = SQLiteParameterPool.Get("$FileID", DbType.Int32);
			cmd.Parameters.Add(fileIDParam);
			SQLiteParameter driveIDParam = SQLiteParameterPool.Get("$DriveID", DbType.Int32);
			cmd.Parameters.Add(driveIDParam);
			SQLiteParameter pathParam = SQLiteParameterPool.Get("$Path", DbType.String);
			cmd.Parameters.Add(pathParam);
			SQLiteParameter parentIDParam = SQLiteParameterPool.Get("$ParentID", DbType.Int64);
			cmd.Parameters.Add(parentIDParam);
			SQLiteParameter depthParam = SQLiteParameterPool.Get("$Depth", DbType.Int32);
			cmd.Parameters.Add(depthParam);

			// "c:\a\b\f.txt" becomes "\a\b\f.txt" and splits into "", "a", "b" and "f.txt". The
			// loop then writes "\" at depth 2 with no parent, "\a" at depth 1 under "\", and
			// "\a\b" at depth 0 under "\a".
			string[] split = csf.FullPath.Substring(2).Split('\\');
			string trav = "";		// traversal variable, initialize to empty string
			long? parentID = null;

			try
			{
				// The last element is the file name and is skipped. A file at the root, "\f.txt",
				// gives "" and "f.txt", so only "\" is written, at depth 0.
				for (int i = 0; i < split.Length - 1; i++)
				{
					trav += split[i];
					cmd.Parameters["$FileID"].Value = csf.Id;
					cmd.Parameters["$DriveID"].Value = csf.DriveID;
					// Paths are stored lower-cased, in line with the case-insensitive name hash.
					// The empty first element stands for the root "\".
					cmd.Parameters["$Path"].Value = trav == string.Empty ? @"\" : trav.ToLower();
					cmd.Parameters["$ParentID"].Value = parentID;
					cmd.Parameters["$Depth"].Value = split.Length - 2 - i;
					// The id returned by the final SELECT is kept as the parent for the next,
					// deeper level.
					parentID = db.ExecuteScalar(cmd);
					trav += "\\";		// need to add this after adding split element because of initial condition of empty string above
				}
			}
			catch (SQLiteException sqlEx)
			{
				// An SQLite error stops the walk at the current level, and the levels written
				// before it remain in place.
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Database failure: " + sqlEx.Message, sqlEx);
			}
			finally
			{
				SQLiteCommandPool.Free(cmd);
			}
		}

		/// <summary>
		/// Rewrites every column this statement names for the row with this Id; DriveID,
		/// DecayRating, DecayRatingModifiedDate and FirstTimeProtectedDate are left untouched. It
		/// returns true when a row changed.
		/// </summary>
		public override bool Update( )
		{
			// Bad preconditions throw here instead of being logged, unlike the SQLite errors
			// further down.
			if (Id <= 0)
				throw new InvalidRecordIdException();

            if (String.IsNullOrEmpty(SourceName))
                throw new NullOrEmptySourceNameException();

			string sql = string.Format(
@"UPDATE ProtectedFiles
SET SourceName='{0}',
SourceNameHash=$SourceNameHash,
SourceHash='{1}',
SourceHashTypeId={2}, 
StorageName='{3}', 
AliasName='{4}', 
SplitCount={5}, 
SourceCount={6}, 
ErasureCount={7}, 
DateAcquired=$DateAcquired, 
DateCompressed=$DateCompressed, 
DateEncrypted=$DateEncrypted,                             
DateMerged=$DateMerged, 
DateSplit=$DateSplit, 
DateErasured=$DateErasured, 
DatePackaged=$DatePackaged,                             
FileStateID = {8}, 
FileStateModifiedDate = $FileStateModifiedDate, 
SizeBytes = $SizeBytes, 
LastWriteDate = $LastWriteDate, 
ProcessStateID = {9}, 
ProcessStateModifiedDate = $ProcessStateModifiedDate,
CompressionType = {10},
FRN = {12}
WHERE Id={11}",
				DBHelper.SqlEncode(SourceName), DBHelper.SqlEncode(ContentHash), ContentHashTypeId, StorageName.ToString(), DBHelper.SqlEncode(AliasName), SplitCount, SourceCount,
				ErasureCount, (int)FileState, (int)ProcessState, (int)CompressionType, Id, _frn.HasValue ? _frn.Value.ToString() : "null"
			);

			bool res = false;

			try
			{
				SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
				try
				{
					BuildCommand(cmd);
					// Convert.ToBoolean turns the affected-row count into true for any nonzero
					// value. It gives false for 0, for example when no row has this Id.
					res = Convert.ToBoolean(BackupHelper.ExecuteNonQuery(cmd, null));
				}
				finally
				{
					SQLiteCommandPool.Free(cmd);
				}
			}
			catch (SQLiteException e)
			{
				// An SQLite error is logged and false is returned.
				LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, string.Format("Failure in ProtectedFiles.Update - SQL = {0}", sql), e, true);
			}
			return res;
		}

		/// <summary>
		/// Sets one file state on every listed id and stamps the time with DateTime.Now. The ids
		/// are written into the IN list as numbers, so 4, 9 and 12 give "4, 9, 12".
		/// </summary>
		public static bool BulkUpdateFileState(List<int> idList, int newFileStateId, OperationCanceller canceller)
		   {
			   StringBuilder builder = new StringBuilder();

			   for (int i = 0; i < idList.Count; ++i)
			   {
				   if (i > 0)
					   builder.Append(", ");

				   builder.Append(idList[i]);
			   }
   
			   string sql = string.Format(
				   "UPDATE ProtectedFiles SET FileStateID = {0}, FileStateModifiedDate = $FileStateModifiedDate WHERE Id IN ({1})"
				   , newFileStateId, builder
			   );

			   bool res = false;

			   try
			   {
				   SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
				   SQLiteParameter param = null;
				   try
				   {
					   if (cmd.CommandText.Contains("$FileStateModifiedDate"))
					   {
						   param = SQLiteParameterPool.Get("$FileStateModifiedDate", DbType.DateTime);
						   param.Value = DateTime.Now;
						   cmd.Parameters.Add(param);
					   }

					   // The result is true when any row changed, and false on no change or on a
					   // logged SQLite error.
					   res = Convert.ToBoolean(BackupHelper.ExecuteNonQuery(cmd, canceller));
				   }
				   finally
				   {
					   SQLiteCommandPool.Free(cmd);
				   }
			   }
			   catch (SQLiteException e)
			   {
				   LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Failure", e, true);
			   }
			   return res;
		   }

		   /// <summary>
		   /// Works like BulkUpdateFileState but writes ProcessStateID and its timestamp for every
		   /// listed id.
		   /// </summary>
		   public static bool BulkUpdateProcessState(List<int> idList, int newProcessStateId, OperationCanceller canceller)
		   {
			   StringBuilder builder = new StringBuilder();

			   for (int i = 0; i < idList.Count; ++i)
			   {
				   if (i > 0)
					   builder.Append(", ");

				   builder.Append(idList[i]);
			   }
   
			   string sql = string.Format(
				   "UPDATE ProtectedFiles SET ProcessStateID = {0}, ProcessStateModifiedDate = $ProcessStateModifiedDate WHERE Id IN ({1})"
				   , newProcessStateId, builder
			   );

			   bool res = false;

			   try
			   {
				   SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
				   SQLiteParameter param = null;
				   try
				   {
					   if (cmd.CommandText.Contains("$ProcessStateModifiedDate"))
					   {
						   param = SQLiteParameterPool.Get("$ProcessStateModifiedDate", DbType.DateTime);
						   param.Value = DateTime.Now;
						   cmd.Parameters.Add(param);
					   }

					   res = Convert.ToBoolean(BackupHelper.ExecuteNonQuery(cmd, canceller));
				   }
				   finally
				   {
					   SQLiteCommandPool.Free(cmd);
				   }
			   }
			   catch (SQLiteException e)
			   {
				   LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Failure", e, true);
			   }
			   return res;
		   }

		   /// <summary>
		   /// One command removes the lineage rows before the file rows for the same id list. The
		   /// inner catch rethrows the exception unchanged, so the outer handler logs SQLite errors
		   /// and returns false.
		   /// </summary>
		   public static bool BulkDelete(List<int> idList, OperationCanceller canceller)
		   {
			   StringBuilder builder = new StringBuilder();

			   for (int i = 0; i < idList.Count; ++i)
			   {
				   if (i > 0)
					   builder.Append(", ");

				   builder.Append(idList[i]);
			   }

			   string sql = string.Format(
				   "DELETE FROM ProtectedFileLineage WHERE FileID IN ({0}); DELETE FROM ProtectedFiles WHERE Id IN ({1})", builder, builder
			   );

			   bool res = false;

			   try
			   {
				   SQLiteCommand cmd = SQLiteCommandPool.Get(sql);
				   try
				   {
					   try
					   {
						   res = Convert.ToBoolean(BackupHelper.ExecuteNonQuery(cmd, canceller));
					   }
					   catch
					   {
						   throw;
					   }
				   }
				   finally
				   {
					   SQLiteCommandPool.Free(cmd);
				   }
			   }
			   catch (SQLiteException e)
			   {
				   LANVADEXLogger.Error(LogKey.ProtectedFilesTrace, "Failure", e, true);
			   }
			   return res;
		   }

		/// <summary>
		/// Removes lineage rows first and then the file row. It returns true only when exactly one
		/// file row was deleted, and errors are not caught here.
		/// </summary>
		public override bool Delete( )
		{
			if (Id <= 0)
				throw new InvalidRecordIdException();

			BackupHelper.ExecuteNonQuery(String.Format("DELETE FROM ProtectedFileLineage WHERE FileID = {0}", this.Id), null);
			return BackupHelper.ExecuteNonQuery((string.Format("DELETE FROM ProtectedFiles WHERE ID = {0}", this.Id)), null) == 1;
		}

		/// <summary>
		/// Changes the state and its timestamp in memory, then writes the whole record through
		/// Update. Update's result is discarded, and Update throws when Id &lt;= 0.
		/// </summary>
		public void UpdateFileState(FileState fileState)
		{
			FileState = fileState;
			FileStateModifiedDate = DateTime.Now;
			this.Update();
		}

		/// <summary>
		/// Works the same way for the process state, so every other in-memory field is written back
		/// as well.
		/// </summary>
		public void UpdateProcessState(ProcessState processState)
		{
			ProcessState = processState;
			ProcessStateModifiedDate = DateTime.Now;
			this.Update();
		}

		/// <summary>
		/// Marks each transferred file as ProcessComplete with its new rating. The statement used
		/// depends on the item's current process state.
		/// </summary>
		public static void UpdateToCompleteAfterTransferred(IEnumerable<ReliabilityData> guidAndRatings, OperationCanceller canceller)
		{
			string sqlCompleteFiles = string.Format(@"UPDATE ProtectedFiles
SET ProcessStateID = {0}, 
DecayRating = $DecayRating, 
ProcessStateModifiedDate = DATETIME('now', 'localTime'), 
DecayRatingModifiedDate = DATETIME('now', 'localtime'), 
FirstTimeProtectedDate = DATETIME('now', 'localtime')  
WHERE StorageName = $StorageName", (int)ProcessState.ProcessComplete);

			// Matches the first statement but leaves FirstTimeProtectedDate out, so that column
			// keeps its old value.
			string sqlReconstructedFiles = string.Format(@"UPDATE ProtectedFiles
SET ProcessStateID = {0}, 
DecayRating = $DecayRating, 
ProcessStateModifiedDate = DATETIME('now', 'localTime'), 
DecayRatingModifiedDate = DATETIME('now', 'localtime') 
WHERE StorageName = $StorageName", (int)ProcessState.ProcessComplete);

			SQLiteCommand cmdComplete =
				SQLiteCommandPool.Get(sqlCompleteFiles);
			SQLiteCommand cmdReconstructed = 
				SQLiteCommandPool.Get(sqlReconstructedFiles);

			SQLiteParameter daParamComplete = 
				SQLiteParameterPool.Get("$DecayRating", DbType.Int32);
			SQLiteParameter snParamComplete = 
				SQLiteParameterPool.Get("$StorageName", DbType.String);

			SQLiteParameter daParamConstruct =
				SQLiteParameterPool.Get("$DecayRating", DbType.Int32);
			SQLiteParameter snParamConstruct =
				SQLiteParameterPool.Get("$StorageName", DbType.String);

			// Each command has its own parameter pair. Every iteration fills both pairs, so
			// whichever command runs sees the current item.
			try
			{
				cmdReconstructed.Parameters.Add(daParamComplete);
				cmdReconstructed.Parameters.Add(snParamComplete);
				cmdComplete.Parameters.Add(daParamConstruct);
				cmdComplete.Parameters.Add(snParamConstruct);

				// Exceptions are not caught in this method. An error ends the loop and propagates
				// once the finally block has freed both commands.
				using (BackupDatabase b = BackupDatabase.OpenForWrite(canceller))
				{
					foreach (var item in guidAndRatings)
					{
						daParamComplete.Value = item.ReliabilityRating;
						snParamComplete.Value = item.StorageName.ToString();
						daParamConstruct.Value = item.ReliabilityRating;
						snParamConstruct.Value = item.StorageName.ToString();
						
						// Only items still in PendingTransfer get FirstTimeProtectedDate set to
						// now; every other state uses the statement that leaves it alone.
						if (item.ProcessStateID == (int)ProcessState.PendingTransfer)
							b.ExecuteNonQuery(cmdComplete);
						else
							b.ExecuteNonQuery(cmdReconstructed);
					}
				}
			}
			finally
			{
				SQLiteCommandPool.Free(cmdReconstructed);
				SQLiteCommandPool.Free(cmdComplete);
			}
		}

		/// <summary>
		/// Populates the current object from the specified datatable
		/// </summary>
        public override void MapData(System.Data.DataRow dr)
        {
            // A null row leaves the object exactly as it was.
            if ( dr != null )
            {
				base.MapData(dr);
                Drive = Convert.ToString(dr["Letter"]);
                SourceName = Convert.ToString(dr["SourceName"]);
				// A NULL hash is loaded as 0; RecalcSourceNameHash recomputes it from SourceName.
				SourceNameHash = Convert.ToInt64((dr["SourceNameHash"].GetType() == typeof(DBNull)) ? 0 : dr["SourceNameHash"]);
				DriveVSN = Convert.ToString(dr["DriveVSN"]);
				// _fullPath is set directly, for example "f:" + "\dir\a.txt". This bypasses the
				// setter, so DriveVSN keeps the joined value and no volume lookup happens.
				_fullPath = Drive + SourceName;
				ContentHash = Convert.ToString(dr["SourceHash"]);

				// Enum.ToObject does not check that the stored number is a defined HashType
				// member.
				ContentHashType = (HashType)Enum.ToObject(typeof(HashType), dr["SourceHashTypeId"]);

				// The stored text must parse as a Guid, otherwise the constructor throws
				// FormatException.
				StorageName = new Guid(Convert.ToString(dr["StorageName"]));
				AliasName = Convert.ToString(dr["AliasName"]);
                SplitCount = Convert.ToInt32(dr["SplitCount"].ToString());
                SourceCount = Convert.ToInt32(dr["SourceCount"].ToString());
                ErasureCount = Convert.ToInt32(dr["ErasureCount"].ToString());
                DateAcquired = DateTime.Parse(dr["DateAcquired"].ToString());
                DateCompressed = DateTime.Parse(dr["DateCompressed"].ToString());
                DateEncrypted = DateTime.Parse(dr["DateEncrypted"].ToString());
                DateMerged = DateTime.Parse(dr["DateMerged"].ToString());
                DateSplit = DateTime.Parse(dr["DateSplit"].ToString());
                DateErasured = DateTime.Parse(dr["DateErasured"].ToString());
                DatePackaged = DateTime.Parse(dr["DatePackaged"].ToString());
                
                FileState = (FileState)(byte)Convert.ToInt32(dr["FileStateID"].ToString());
                FileStateModifiedDate = DateTime.Parse(dr["FileStateModifiedDate"].ToString());

                ProcessState = (ProcessState)(byte)Convert.ToInt32(dr["ProcessStateID"].ToString());
                ProcessStateModifiedDate = DateTime.Parse(dr["ProcessStateModifiedDate"].ToString());

				DriveID = Convert.ToInt32(dr["DriveID"]);

				// A NULL size becomes -1, the same value ResetObject uses.
				if (dr["SizeBytes"] != DBNull.Value)
					SizeBytes = Convert.ToInt64(dr["SizeBytes"]);
				else
					SizeBytes = -1;

				// A NULL write date becomes SqlDateTime.MinValue, the value used for every unset
				// date.
				if (dr["LastWriteDate"] != DBNull.Value)
					LastWriteDate = DateTime.Parse(dr["LastWriteDate"].ToString());
				else
					LastWriteDate = SqlTypes.SqlDateTime.MinValue.Value;

				// The rating is read only when its modified date is present; a NULL rating becomes -1.
				// Without a date it becomes -1 and a null date, which AssignData writes back as NULL.
				if (dr["DecayRatingModifiedDate"] != DBNull.Value)
				{
					ReliabilityRating = (dr["DecayRating"] != DBNull.Value) ? Convert.ToInt32(dr["DecayRating"].ToString()) : -1;
					ReliabilityRatingModifiedDate = DateTime.Parse(dr["DecayRatingModifiedDate"].ToString());
				}
				else
				{
					ReliabilityRating = -1;
					ReliabilityRatingModifiedDate = SqlTypes.SqlDateTime.Null;
				}

				if (dr["FirstTimeProtectedDate"] != DBNull.Value)
				{
					// A null FirstTimeProtectedDate stays a null SqlDateTime, and AssignData
					// writes it back as NULL.
					FirstTimeProtectedDate = DateTime.Parse(dr["FirstTimeProtectedDate"].ToString());
				}
				else
				{
					FirstTimeProtectedDate = SqlTypes.SqlDateTime.Null;
				}

				CompressionType = (CompressionType)Convert.ToInt32(dr["CompressionType"]);

				// The signed value is kept as stored; the FRN getter reinterprets it as unsigned.
				if (dr["FRN"] != DBNull.Value)
					_frn = Convert.ToInt64(dr["FRN"]);
				else
					_frn = new Nullable<Int64>();
			}
		}

		/// <summary>
		/// Resets the values of this object's properties to reasonable defaults
		/// </summary>
		public override void ResetObject()
		{
            base.ResetObject();
            // The empty string is too short for the setter to split, so SourceName, Drive and the
            // hash are cleared explicitly below.
            FullPath = "";
			SourceName = "";
			SourceNameHash = 0;
			Drive = "";
			DriveVSN = "";
			ContentHash = "";
			ContentHashType = HashType.None;
			StorageName = new Guid();
			AliasName = "";
			// -1 marks a count that has not been set, kept apart from a real count of 0.
			SplitCount = -1;
			SourceCount = -1;
			ErasureCount = -1;
			// Unset dates use SqlDateTime.MinValue, 1753-01-01, rather than DateTime.MinValue.
			DateAcquired = SqlTypes.SqlDateTime.MinValue.Value;
			DateCompressed = SqlTypes.SqlDateTime.MinValue.Value;
			DateEncrypted = SqlTypes.SqlDateTime.MinValue.Value;
			DateMerged = SqlTypes.SqlDateTime.MinValue.Value;
			DateSplit = SqlTypes.SqlDateTime.MinValue.Value;
			DateErasured = SqlTypes.SqlDateTime.MinValue.Value;
			DatePackaged = SqlTypes.SqlDateTime.MinValue.Value;
			FileState = default(FileState);
			FileStateModifiedDate = SqlTypes.SqlDateTime.MinValue.Value;
			SizeBytes = -1;
			LastWriteDate = SqlTypes.SqlDateTime.MinValue.Value;
			// These two dates use a null SqlDateTime, unlike the DateTime fields, so AssignData
			// can write NULL for them.
			FirstTimeProtectedDate = SqlTypes.SqlDateTime.Null;
			ReliabilityRatingModifiedDate = SqlTypes.SqlDateTime.Null;
			CompressionType = CompressionType.Unknown;
			// Assigned through the property, which stores a null _frn.
			FRN = new Nullable<UInt64>();
		}

		/// <summary>
		/// Builds an SQLiteCommand object for this class
		/// </summary>
		private void BuildCommand(SQLiteCommand cmd) {
			// A parameter is added only when its name appears in the command text, so the same
			// method serves both Insert and Update. Each value is read from this object at the
			// moment of the call.
			SQLiteParameter param = null;
			if (cmd.CommandText.Contains("$DateAcquired"))
			{

				param = SQLiteParameterPool.Get("$DateAcquired", DbType.DateTime);
				param.Value = this.DateAcquired;
				cmd.Parameters.Add(param);
			}
			if (cmd.CommandText.Contains("$DateCompressed"))
			{
				param = SQLiteParameterPool.Get("$DateCompressed", DbType.DateTime);
				param.Value = this.DateCompressed;
				cmd.Parameters.Add(param);
			}
			if (cmd.CommandText.Contains("$DateEncrypted"))
			{
				param = SQLiteParameterPool.Get("$DateEncrypted", DbType.DateTime);
				param.Value = this.DateEncrypted;
				cmd.Parameters.Add(param);
			}
			if (cmd.CommandText.Contains("$DateMerged"))
			{
				param = SQLiteParameterPool.Get("$DateMerged", DbType.DateTime);
				param.Value = this.DateMerged;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$DateSplit"))
			{
				param = SQLiteParameterPool.Get("$DateSplit", DbType.DateTime);
				param.Value = this.DateSplit;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$DateErasured"))
			{
				param = SQLiteParameterPool.Get("$DateErasured", DbType.DateTime);
				param.Value = this.DateErasured;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$DatePackaged"))
			{
				param = SQLiteParameterPool.Get("$DatePackaged", DbType.DateTime);
				param.Value = this.DatePackaged;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$FileStateModifiedDate"))
			{
				param = SQLiteParameterPool.Get("$FileStateModifiedDate", DbType.DateTime);
				param.Value = this.FileStateModifiedDate;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$SizeBytes"))
			{
				param = SQLiteParameterPool.Get("$SizeBytes", DbType.Int64);
				param.Value = this.SizeBytes;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$SourceNameHash"))
			{
				// The hash is whatever was last computed by the FullPath setter, loaded by MapData
				// or recomputed by RecalcSourceNameHash.
				param = SQLiteParameterPool.Get("$SourceNameHash", DbType.Int64);
				param.Value = this.SourceNameHash;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$LastWriteDate"))
			{
				param = SQLiteParameterPool.Get("$LastWriteDate", DbType.DateTime);
				param.Value = this.LastWriteDate;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$ProcessStateModifiedDate"))
			{
				param = SQLiteParameterPool.Get("$ProcessStateModifiedDate", DbType.DateTime);
				param.Value = this.ProcessStateModifiedDate;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$DecayRatingModifiedDate"))
			{
				param = SQLiteParameterPool.Get("$DecayRatingModifiedDate", DbType.DateTime);
				param.Value = this.ReliabilityRatingModifiedDate;
				cmd.Parameters.Add(param);
			}

			if (cmd.CommandText.Contains("$FirstProtectedDate"))
			{
				param = SQLiteParameterPool.Get("$FirstProtectedDate", DbType.DateTime);
				param.Value = this.FirstTimeProtectedDate;
				cmd.Parameters.Add(param);
			}
		}

		/// <summary>
		/// Builds the bulk cmd object to pre SQL statements to initialize parameters
		/// </summary>
		private static void InitializeCommand(SQLiteCommand cmd)
		{
			// Registers every parameter either bulk statement uses, with no values yet. AssignData
			// sets them by name for each record, so the names here must match the SQL and
			// AssignData exactly.
			SQLiteParameter param = SQLiteParameterPool.Get("$SourceName", DbType.String);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$SourceNameHash", DbType.Int64);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$SourceHash", DbType.String);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$SourceHashTypeId", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$StorageName", DbType.String);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$AliasName", DbType.String);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$SplitCount", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$SourceCount", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$ErasureCount", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DateAcquired", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DateCompressed", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DateEncrypted", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DateMerged", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DateSplit", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DateErasured", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DatePackaged", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$FileStateID", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$FileStateModifiedDate", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$SizeBytes", DbType.Int64);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$LastWriteDate", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DriveVSN", DbType.String);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$ProcessStateID", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$ProcessStateModifiedDate", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DecayRatingModifiedDate", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$DecayRating", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$FirstProtectedDate", DbType.DateTime);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$CompressionType", DbType.Int32);
			cmd.Parameters.Add(param);

			param = SQLiteParameterPool.Get("$FRN", DbType.Int64);
			cmd.Parameters.Add(param);
		}
		
		/// <summary>
		/// Assigns values from the row to the initialized bulk cmd
		/// </summary>
		private static void AssignData(ClientSourceFile csf, SQLiteCommand cmd)
		{
			// These checks run before any parameter is assigned. Drive must be exactly two
			// characters, such as "c:", and SourceName must be non-empty.
			if (csf.FullPath == null)
				throw new ArgumentException("Null FullPath");

			if (string.IsNullOrEmpty(csf.Drive))
				throw new NullOrEmptyDriveLetterException();

			if (csf.Drive.Length != 2)
				throw new InvalidDriveLetterException();

			if (String.IsNullOrEmpty(csf.SourceName))
				throw new NullOrEmptySourceNameException();

			// The state timestamp is overwritten with the current time on the record itself, so
			// the object and the inserted row hold the same value.
			csf.FileStateModifiedDate = DateTime.Now;

			cmd.Parameters["$DriveVSN"].Value = csf.DriveVSN;
			cmd.Parameters["$SourceName"].Value = csf.SourceName;
			cmd.Parameters["$SourceNameHash"].Value = csf.SourceNameHash;
			cmd.Parameters["$SourceHash"].Value = csf.ContentHash;
			cmd.Parameters["$SourceHashTypeId"].Value = csf.ContentHashTypeId;
			cmd.Parameters["$StorageName"].Value = csf.StorageName.ToString();
			cmd.Parameters["$AliasName"].Value = csf.AliasName;
			cmd.Parameters["$SplitCount"].Value = csf.SplitCount;
			cmd.Parameters["$SourceCount"].Value = csf.SourceCount;
			cmd.Parameters["$ErasureCount"].Value = csf.ErasureCount;
			cmd.Parameters["$DateAcquired"].Value = csf.DateAcquired;
			cmd.Parameters["$DateCompressed"].Value = csf.DateCompressed;
			cmd.Parameters["$DateEncrypted"].Value = csf.DateEncrypted;
			cmd.Parameters["$DateMerged"].Value = csf.DateMerged;
			cmd.Parameters["$DateSplit"].Value = csf.DateSplit;
			cmd.Parameters["$DateErasured"].Value = csf.DateErasured;
			cmd.Parameters["$DatePackaged"].Value = csf.DatePackaged;
			cmd.Parameters["$FileStateID"].Value = (int)csf.FileState;
			cmd.Parameters["$FileStateModifiedDate"].Value = csf.FileStateModifiedDate;
			cmd.Parameters["$SizeBytes"].Value = csf.SizeBytes;
			cmd.Parameters["$LastWriteDate"].Value = csf.LastWriteDate;
			cmd.Parameters["$ProcessStateModifiedDate"].Value = csf.ProcessStateModifiedDate;
			cmd.Parameters["$ProcessStateID"].Value = (int)csf.ProcessState;

			if (!csf.ReliabilityRatingModifiedDate.IsNull)
			{
				cmd.Parameters["$DecayRatingModifiedDate"].Value = csf.ReliabilityRatingModifiedDate.Value;
			}
			else
			{
				cmd.Parameters["$DecayRatingModifiedDate"].Value = System.DBNull.Value;
			}

			// -1 is stored as NULL; every other value, 0 included, is stored as it is.
			if (csf.ReliabilityRating == -1)
				cmd.Parameters["$DecayRating"].Value = System.DBNull.Value;
			else
				cmd.Parameters["$DecayRating"].Value = csf.ReliabilityRating;

			if (csf.FirstTimeProtectedDate.IsNull)
			{
				cmd.Parameters["$FirstProtectedDate"].Value = System.DBNull.Value;
			}
			else
			{
				cmd.Parameters["$FirstProtectedDate"].Value = csf.FirstTimeProtectedDate.Value;
			}

			cmd.Parameters["$CompressionType"].Value = (int)csf.CompressionType;
			// When FRN has no value the nullable is assigned empty, and the column receives no
			// number.
			cmd.Parameters["$FRN"].Value = csf._frn;
        }
		#endregion

		#region "Grid Control Methods"
		/// <summary>
		/// Initializes this object from a data row
		/// </summary>
		public void InitializeFromDataRow(DataRow dataRow)
		{
			MapData(dataRow);
		}
		#endregion
		#region Utility Methods
		/// <summary>
		/// Gives a string representation of the object, for debugging purposes
		/// </summary>
		public override string ToString()
		{
			// Covers only the path, hash, counts, dates, size and FRN fields; states and ratings
			// are not included.
			return String.Format
			("SourceName = {0}, SourceNameHash = {1}, SourceHash = {2}, SourceHashTypeId = {3}, StorageName = {4}, AliasName = {5} "
			+ "SplitCount = {6}, SourceCount = {7}, ErasureCount = {8}, DateAcquired = {9}, DateCompressed = {10}, DateEncrypted = {11}, DateMerged = {12}, DateSplit = {13}, DateErasured = {14} DatePackaged = {15}"
			+ "SizeBytes = {16}, LastWriteDate = {17}, FRN = {18}", SourceName, SourceNameHash, ContentHash, ContentHashTypeId, StorageName, AliasName,
			SplitCount, SourceCount, ErasureCount, DateAcquired, DateCompressed, DateEncrypted, DateMerged, DateSplit, DateErasured, DatePackaged, SizeBytes, LastWriteDate, FRN
			);
		}

		/// <summary>
		///  Set's the file state to NoSpaceAvailable if the file size is greater than the size threshold.
		/// </summary>
		/// <param name="sizeThreashold">The threashold (in bytes).  E.g. (2048 * 1048576) == 2GB</param>
		/// <param name="pendingBackupStateID">The pending backup file state Id.</param>
		public static void UpdateNoSpaceAvailable(long sizeThreashold, int noSpaceStateID, int pendingBackupStateID, OperationCanceller canceller)
		{
			// Writes ProcessStateID, not FileStateID, as noSpaceStateID on every row of at least
			// sizeThreashold bytes whose FileStateID equals pendingBackupStateID. For example, a
			// threshold of 2147483648 marks a 3 GB pending file.
			BackupHelper.ExecuteNonQuery(string.Format("UPDATE ProtectedFiles SET ProcessStateID = {0}, ProcessStateModifiedDate = DateTime('now', 'localtime') WHERE SizeBytes >= {1} " +
				" AND FileStateID = {2}", noSpaceStateID, sizeThreashold.ToString(), pendingBackupStateID), canceller);
		}

		/// <summary>
		/// For debugging and testing only.
		/// </summary>
		public bool IsSourceNameHashValid()
		{
			// Compares the stored hash with one recomputed from SourceName, so a hash loaded from
			// NULL as 0 fails the check.
			return this.SourceNameHash == CalcSourceNameHash(this.SourceName);
		}
        
		private void SetSourceNameHash()
        {
            // Throws for an empty SourceName. Through the FullPath setter this cannot happen,
            // because that path is longer than two characters.
            if( String.IsNullOrEmpty(SourceName) )
			    throw new NullOrEmptySourceNameException();

            SourceNameHash = CalcSourceNameHash(SourceName);
        }

		/// <summary>
		/// Make lower because windows is case preserving and not case sensitive. This means that
		/// FILE.TXT can be read as "file.txt" and we must prevent against that. It can create
		/// a lot of problems in the database.
		/// </summary>
		public static Int64 CalcSourceNameHash(string s)
		{
			// The parameterless ToLower uses the current culture's casing rules.
			string lower = s.ToLower();
			Int64 hash = 5381;
			foreach (char c in lower)
			{
				// * binds tighter than ^, so each step is (hash * 33) XOR c. For "\A", lowered to
				// "\a": 5381 * 33 = 177573, XOR 92 = 177657, then * 33 = 5862681, XOR 97 =
				// 5862776.
				hash = hash * 33 ^ Convert.ToInt64(c);
			}
			return hash;
		}

		/// <summary>
		/// Call when buggy SourceName is set and persisted before SourceNameHash is calculated.
		/// </summary>
		public void RecalcSourceNameHash()
		{
			// The new hash stays in memory until Update writes it through $SourceNameHash.
			this.SetSourceNameHash();
		}
		#endregion
	}
}
