/*
 * Opens a SQLite database holding the DictionarySchema for one DictionaryID. The file is named
 * after the source machine with a .dict suffix and sits in the drive's backup remote storage
 * directory for the working machine. Callers use OpenForRead or OpenForWrite, which differ only in
 * the useTransaction flag passed to BaseDatabase, or DeleteDatabase, which removes the same path.
 * Opening and deleting both pass the sync root that DictionarySyncFactory returns for the source
 * machine. The database reports itself as not recoverable, and ResetDatabase throws instead of
 * resetting.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Schema;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.FragWarehouse
{
	public class DictionaryDatabase : BaseDatabase
    {
        public override IEnumerable<SchemaDefinition> MyTables
        {
            get { yield return new DictionarySchema(); }
        }

        protected override bool IsDatabaseRecoverable
        {
            get { return false; }
        }
        #region Constructors

        /// <summary>
        /// Private, so every instance comes through OpenForRead or OpenForWrite. The log key and
        /// the source-machine sync root are fixed here.
        /// </summary>
        private DictionaryDatabase(bool useTransaction, DictionaryID dictionaryID, OperationCanceller oc)
			: base(useTransaction, FileInfoPool.Get(DictionaryDatabase.GetDBFilePath(dictionaryID)), LogKey.ShellFragSecurityLog, DictionarySyncFactory.GetSyncRoot(dictionaryID.SourceMachine), oc)
		{
		}
		
        #endregion

		#region Access Methods

        public static DictionaryDatabase OpenForRead(DictionaryID dictionaryID, OperationCanceller oc)
		{
            return new DictionaryDatabase(false, dictionaryID, oc);
		}

		public static DictionaryDatabase OpenForWrite(DictionaryID dictionaryID, OperationCanceller oc)
		{
            return new DictionaryDatabase(true, dictionaryID, oc);
        }

        public static bool DeleteDatabase(DictionaryID dictionaryID)
        {
            return Delete(DictionaryDatabase.GetDBFilePath(dictionaryID), DictionarySyncFactory.GetSyncRoot(dictionaryID.SourceMachine));
        }
        #endregion

        #region Implementation

        public static string GetDBFilePath(DictionaryID dictionaryID)
        {
			// The directory depends on the working machine, but the file name depends on the
			// source machine. The .dict suffix is added after Combine, so a source machine whose
			// string is M1 gives M1.dict inside that directory.
			return  Path.Combine(dictionaryID.Drive.BackupRemoteStorageDir(dictionaryID.WorkingMachine), dictionaryID.SourceMachine.ToString())+".dict";
        }

        #endregion

        #region Schema Query Methods

        /// <summary>
        /// Sets a 120-second default timeout and a cache of 5000 pages of 4096 bytes, about 20 MB.
        /// The rollback journal is deleted at each commit, and full sync waits for writes to reach
        /// the disk.
        /// </summary>
        protected override void SetupConnectionString()
        {
            this.ConnectionStringBuilder = new SQLiteConnectionStringBuilder();
            this.ConnectionStringBuilder.DefaultTimeout = 120;
            this.ConnectionStringBuilder.Pooling = true;
            this.ConnectionStringBuilder.PageSize = 4096;
            this.ConnectionStringBuilder.CacheSize = 5000;
            this.ConnectionStringBuilder.JournalMode = System.Data.SQLite.SQLiteJournalModeEnum.Delete;
            this.ConnectionStringBuilder.SyncMode = System.Data.SQLite.SynchronizationModes.Full;
            this.ConnectionStringBuilder.DataSource = Path.GetNativePath(this.DatabaseFileInfo.FullName);
            this.ConnectionStringBuilder.FailIfMissing = false; //syncMachine can() not know it is missing because a non source may hae rebuilding this datatabase

        }

        protected override void ResetDatabase()
        {
            throw new System.Exception("Rescue Storage");
        }

        #endregion
    }
}
