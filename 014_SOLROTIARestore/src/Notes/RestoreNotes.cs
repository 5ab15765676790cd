/*
 * Holds the state of one restore as a process-wide singleton. It is loaded from RestoreNotesVPO on
 * the first access to Instance, and PersistTheData writes a full snapshot back whenever any
 * settable property changes. The Is/Has properties read progress from the stored timestamps,
 * treating the current calendar's MinSupportedDateTime as "not yet happened", so a restarted
 * process can tell which stages already finished. DeleteRestoreNotes removes the stored record and
 * drops the cached instance, so the next access loads afresh. Restore target folders are built
 * from the chosen drives plus the source machine name and start date.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Database;
using SOLROTIA.Shared;
using SOLROTIA.Operations;


namespace SOLROTIA.Restore.Notes
{
	public class RestoreNotes
	{
		/// <summary>
		/// PersistTheData locks this object around building and saving a snapshot, reaching it
		/// through the cached instance rather than this.
		/// </summary>
		object Lock = new object();
		private static RestoreNotes instance;
		private long _bytesTransferred;
		/// <summary>
		/// The constructor replaces this initial value with loaded.CryptoData.
		/// </summary>
		private byte[][] _encryptData = new byte[][]{new byte[1], new byte[1]};
		private DateTime _firstPackageReceived;
		private DateTime _firstRequestSent;
		private string _friendlyMachineName = "";
		private bool _isRestoreFilesSubsetChosen;
		private bool _isStorageTargetsTableInitialized;
		private bool _isRestoreFilesTableInitialized;
		private System.Guid _machineStorageName;
		private DateTime _rebuildComplete;
		private string _restoreEmail = "";
		private DateTime _startDate;
		private int _restoreTypeID;
		private DateTime _transferComplete;
		private int _restoreRequestID;
		private long _totalRestoreSize;
		private List<string> _restoredToDrives;
		private string _sourceMachineName;
		private string _destinationMachineName;
		private string _ownerSID;
		private DateTime _restoreComplete;

		/// <summary>
		/// Private, so Instance is the only way to create one; it copies every stored value from
		/// the record that RestoreNotesVPO.Load returns, so the fields start equal to what was last
		/// saved.
		/// </summary>
		private RestoreNotes()
		{
			RestoreNotesVPO loaded = RestoreNotesVPO.Load();
			_bytesTransferred = loaded.BytesTransferred;
			_encryptData = loaded.CryptoData;
			_firstPackageReceived = loaded.FirstPackageReceived;
			_firstRequestSent = loaded.FirstRequestSent;
			_friendlyMachineName = loaded.FriendlyMachineName;
			_isRestoreFilesSubsetChosen = loaded.IsRestoreFilesSubsetChosen;
			_isRestoreFilesTableInitialized = loaded.IsRestoreFilesTableInitialized;
			_isStorageTargetsTableInitialized = loaded.IsStorageTargetsTableInitialized;
			_machineStorageName = loaded.MachineStorageName;
			_rebuildComplete = loaded.RebuildComplete;
			_restoreEmail = loaded.RestoreEmail;
			_restoreTypeID = loaded.RestoreTypeID;
			_startDate = loaded.StartDate;
			_transferComplete = loaded.TransferComplete;
			_restoreRequestID = loaded.RestoreRequestID;
			_totalRestoreSize = loaded.TotalRestoreSize;
			_restoredToDrives = loaded.RestoredToDrives;
			_sourceMachineName = loaded.SourceMachineName;
			_destinationMachineName = loaded.DestinationMachineName;
			_restoreComplete = loaded.RestoreComplete;
			_ownerSID = loaded.OwnerSID;
		}

		/// <summary>
		/// Creates and caches the notes on the first call, and again on the next call after
		/// DeleteRestoreNotes clears the cache; the null check and assignment run without a lock.
		/// </summary>
		public static RestoreNotes Instance
		{
			get
			{
				if(instance == null)
					instance = new RestoreNotes();	
				return instance;
			}
		}

		/// <summary>
		/// Each setter below assigns its field and then saves the whole snapshot, so setting N
		/// properties in a row performs N saves.
		/// </summary>
		public long BytesTransferred
		{
			get{ return _bytesTransferred; }
			set
			{
				_bytesTransferred = value;
				PersistTheData();
			}
		}
		public byte[][] EncryptData
		{
			get{ return _encryptData; }
			set
			{
				_encryptData = value;
				PersistTheData();
			}
		}
		public DateTime FirstPackageReceived
		{
			get{ return _firstPackageReceived; }
			set
			{
				_firstPackageReceived = value;
				PersistTheData();
			}
		}
		public DateTime FirstRequestSent
		{
			get{ return _firstRequestSent; }
			set
			{
				_firstRequestSent = value;
				PersistTheData();
			}
		}
		public string FriendlyMachineName
		{
			get{ return _friendlyMachineName; }
			set
			{
				_friendlyMachineName = value;
				PersistTheData();
			}
		}
		public bool IsRestoreFilesSubsetChosen
		{
			get{ return _isRestoreFilesSubsetChosen; }
			set
			{
				_isRestoreFilesSubsetChosen = value;
				PersistTheData();
			}
		}
		public bool IsRestoreFilesTableInitialized
		{
			get{ return _isRestoreFilesTableInitialized; }
			set
			{
				_isRestoreFilesTableInitialized = value;
				PersistTheData();
			}
		}
		public bool IsStorageTargetsTableInitialized
		{
			get{ return _isStorageTargetsTableInitialized; }
			set
			{
				_isStorageTargetsTableInitialized = value;
				PersistTheData();
			}
		}
		public System.Guid MachineStorageName
		{
			get{ return _machineStorageName; }
			set
			{
				_machineStorageName = value;
				PersistTheData();
			}
		}
		public DateTime RebuildComplete
		{
			get{ return _rebuildComplete; }
			set
			{
				_rebuildComplete = value;
				PersistTheData();
			}
		}
		public string RestoreEmail
		{
			get{ return _restoreEmail; }
			set
			{
				_restoreEmail = value;
				PersistTheData();
			}
		}
		/// <summary>
		/// Stored as an int ID; the getter casts back to RestoreTypes without checking that the
		/// value is a defined member.
		/// </summary>
		public RestoreTypes RestoreType
		{
			get{ return (RestoreTypes)_restoreTypeID; }
			set
			{
				_restoreTypeID = (int)value;
				PersistTheData();
			}
		}
		public DateTime StartDate
		{
			get{ return _startDate; }
			set
			{
				_startDate = value;
				PersistTheData();
			}
		}
		public DateTime TransferComplete
		{
			get{ return _transferComplete; }
			set
			{
				_transferComplete = value;
				PersistTheData();
			}
		}

		/// <summary>
		/// True once StartDate holds something other than the calendar's MinSupportedDateTime, the
		/// marker for "unset" that every stage check below uses; for the Gregorian calendar that
		/// marker equals DateTime.MinValue.
		/// </summary>
		public bool IsThisARestart {
			get
			{return _startDate != System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			}
		}
		public bool IsTransferComplete {
			get
			{return _transferComplete != System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			}
		}
		public bool IsRebuildComplete {
			get
			{return _rebuildComplete != System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			}
		}
		public bool HasOneRequestBeenSent {
			get
			{return _firstRequestSent != System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			}
		}
		/// <summary>
		/// Uses the same test as IsRebuildComplete.
		/// </summary>
		public bool AreAllFilesRebuilt {
			get
			{return _rebuildComplete != System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			}
		}
		public bool IsFirstPackageReceived {
			get
			{return _firstPackageReceived != System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
			}
		}
		/// <summary>
		/// Needs both a non-empty Guid and a friendly name that is not the empty string; only "" is
		/// excluded, so a null name passes this test.
		/// </summary>
		public bool IsCandidateSelected
		{
			get{ return ( 
			              _machineStorageName != new System.Guid() &&
			              _friendlyMachineName != "");
			}
		}

		/// <summary>
		/// Both 0 and -1 mean no type chosen; any other ID counts as selected, whether or not
		/// RestoreTypes defines it.
		/// </summary>
		public bool IsRestoreTypeSelected
		{
			get{ return ( 
			             		_restoreTypeID != 0 &&
			             		_restoreTypeID != -1);
			}
		}
		public int RestoreRequestID
		{
			get{ return _restoreRequestID; }
			set
			{
				_restoreRequestID = value;
				PersistTheData();
			}
		}
		public long TotalRestoreSize
		{
			get{ return _totalRestoreSize; }
			set
			{
				_totalRestoreSize = value;
				PersistTheData();
			}
		}
		/// <summary>
		/// The getter hands out the live list, so adding to it directly does not save;
		/// AddRestoreToDriveIfNeeded adds and saves in one step.
		/// </summary>
		public List<string> RestoredToDrives
		{
			get{ return _restoredToDrives; }
			set
			{
				_restoredToDrives = value;
				PersistTheData();
			}
		}

		/// <summary>
		/// Lazily maps each non-null drive to its restore folder through GetRestoreToSubFolder,
		/// reading the list only as enumeration proceeds.
		/// </summary>
		public IEnumerable<string> RestoredToLocations
		{
			get
			{
				foreach (string drive in _restoredToDrives)
				{
					if (drive != null)
						yield return GetRestoreToSubFolder(drive);
				}
			}
		}

		public string SourceMachineName
		{
			get{ return _sourceMachineName; }
			set
			{
				_sourceMachineName = value;
				PersistTheData();
			}
		}
		public string DestinationMachineName
		{
			get{ return _destinationMachineName; }
			set
			{
				_destinationMachineName = value;
				PersistTheData();
			}
		}
		public string OwnerSID
		{
			get{ return _ownerSID; }
			set
			{
				_ownerSID = value;
				PersistTheData();
			}
		}

		public DateTime RestoreComplete
		{
			get{ return _restoreComplete; }
			set
			{
				_restoreComplete = value;
				PersistTheData();
			}
		}

		/// <summary>
		/// Duplicates are detected with the list's default case-sensitive string equality, so "C:"
		/// and "c:" are both kept; a save happens only when a drive is actually added.
		/// </summary>
		public void AddRestoreToDriveIfNeeded(string driveCaption)
		{
			if (!_restoredToDrives.Contains(driveCaption))
			{
				_restoredToDrives.Add(driveCaption);
				PersistTheData();
			}
		}

		/// <summary>
		/// Strips every backslash from the drive, then appends the fixed folder and a subfolder
		/// named "&lt;source&gt; &lt;start date as MM-dd-yyyy&gt;", ending in a backslash; for
		/// example, drive "C:\" with source "PC1" yields "C:" followed by that path. It reads
		/// Instance, so calling it first may trigger the load.
		/// </summary>
		public static string GetRestoreToSubFolder(string driveLetter)
		{
			return driveLetter.Replace("\\", "")
				+ @"\Lifeboat Restore\"
				+ string.Format("{0} {1}",
				                Instance.SourceMachineName,
				                Instance.StartDate.ToString("MM-dd-yyyy"))
				+ @"\";
		}

		/// <summary>
		/// Builds a new RestoreNotesVPO from every field and saves it, so storage always receives
		/// the full state rather than only the changed value.
		/// </summary>
		private void PersistTheData()
		{
			lock (instance.Lock)
			{
				RestoreNotesVPO notez = new RestoreNotesVPO
				{
					BytesTransferred = _bytesTransferred,
					CryptoData = _encryptData,
					FirstPackageReceived = _firstPackageReceived,
					FirstRequestSent = _firstRequestSent,
					FriendlyMachineName = _friendlyMachineName,
					IsRestoreFilesSubsetChosen = _isRestoreFilesSubsetChosen,
					IsRestoreFilesTableInitialized = _isRestoreFilesTableInitialized,
					IsStorageTargetsTableInitialized = _isStorageTargetsTableInitialized,
					MachineStorageName = _machineStorageName,
					RebuildComplete = _rebuildComplete,
					RestoreEmail = _restoreEmail,
					RestoreTypeID = _restoreTypeID,
					StartDate = _startDate,
					TransferComplete = _transferComplete,
					RestoreRequestID = _restoreRequestID,
					TotalRestoreSize = _totalRestoreSize,
					RestoredToDrives = _restoredToDrives,
					SourceMachineName = _sourceMachineName,
					DestinationMachineName = _destinationMachineName,
					OwnerSID = _ownerSID,
					RestoreComplete = _restoreComplete
				};
				notez.Save();
			}
		}

		/// <summary>
		/// Removes the stored record before clearing the cache, so the next Instance access builds
		/// a new object from whatever Load returns afterwards.
		/// </summary>
		public static void DeleteRestoreNotes()
		{
			RestoreNotesVPO.DeleteRestoreNotes();
			instance = null;
		}
		/// <summary>
		/// Determines whether [this instance] [are restore notes existant].
		/// </summary>
		/// <returns>
		/// <c>true</c> if [this instance] [are restore notes existant]; otherwise, <c>false</c>.
		/// </returns>
		public static bool Exists()
		{
			// Asks storage directly without touching Instance, so it can be checked before any
			// load happens.
			return RestoreNotesVPO.RestoreNotesExists();
		}
	}
}
