/*
 * Brings each client database up to its current schema. A missing database is created fresh; an
 * existing one has missing tables and columns added, and its selects are then verified. Backup,
 * frags and lineage are updated as one set in that order. If the set fails, a corrupt backup or
 * frags database throws CorruptClientDatabaseException, while a corrupt lineage database is
 * deleted and recreated. Restore and messaging each get one retry after their integrity repair,
 * and the retry's result is ignored.
 */
using System.Data.SQLite;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Messaging;
using SOLROTIA.Database.Restore;
using SOLROTIA.Logging;

namespace SOLROTIA.Database
{
	public class DatabaseUpdater
	{
		public static void UpdateDatabases()
		{
			// Because of the && chain, a frags failure means lineage was never updated, yet all
			// three integrity checks still run; if none reports corruption, nothing further
			// happens and the set is not retried.
			if (!UpdateBackupDatabaseSet())
			{
				if (DatabaseIntegrityChecker.IsBackupDBCorrupt())
					throw new Common.Exceptions.CorruptClientDatabaseException(typeof (BackupDatabase));
				if (DatabaseIntegrityChecker.IsFragsDBCorrupt())
					throw new Common.Exceptions.CorruptClientDatabaseException(typeof (FragsDatabase));
				if (DatabaseIntegrityChecker.IsLineageDBCorrupt())
				{
					// Lineage data is discarded rather than raising an exception, and
					// UpdateLineageDatabase is not run again on the new file.
					LineageDatabase.DeleteDatabase();
					LineageDatabase.CreateDatabase();
				}
			}
			if (!UpdateRestoreDatabase())
			{
				DatabaseIntegrityChecker.EnsureRestoreDBIntegrity();
				// A failure on this second attempt is only logged inside UpdateRestoreDatabase.
				UpdateRestoreDatabase();
			}
			// Returns early when messaging updates cleanly; otherwise it repairs the database and
			// tries once more, ignoring the result.
			if (UpdateMessagingDatabase())
				return;
			DatabaseIntegrityChecker.EnsureMessageDBIntegrity();
			UpdateMessagingDatabase();
		}

		/// <summary>
		/// Returns true when the database was newly created, or when it was migrated and
		/// VerifySelects passed. Returns false on failed verification or on any SQLiteException,
		/// which is logged. The other Update methods follow the same pattern.
		/// </summary>
		private static bool UpdateRestoreDatabase()
		{
			if (!RestoreDatabase.Exists())
			{
				RestoreDatabase.CreateDatabase();
				return true;
			}
			try
			{
				using (RestoreDatabase restoreDatabase = RestoreDatabase.OpenForWrite())
				{
					restoreDatabase.AddMissingTablesAndColumns();
					// Returning from inside the using block still disposes the connection.
					if (!restoreDatabase.VerifySelects())
						return false;
				}
				return true;
			}
			catch (SQLiteException ex)
			{
				LANVADEXLogger.Error(LogKey.Client_Database, "Error updating restore database", ex);
				return false;
			}
		}

		/// <summary>
		/// True only when all three succeed, evaluated left to right and stopping at the first
		/// false.
		/// </summary>
		private static bool UpdateBackupDatabaseSet()
		{
			if (UpdateBackupDatabase() && UpdateFragsDatabase())
				return UpdateLineageDatabase();
			return false;
		}

		private static bool UpdateBackupDatabase()
		{
			if (!BackupDatabase.Exists())
			{
				BackupDatabase.CreateDatabase();
				return true;
			}
			try
			{
				// Backup, frags and lineage are opened with OpenForMaintenance, whereas restore
				// and messaging use OpenForWrite.
				using (BackupDatabase backupDatabase = BackupDatabase.OpenForMaintenance())
				{
					backupDatabase.AddMissingTablesAndColumns();
					if (!backupDatabase.VerifySelects())
						return false;
				}
				return true;
			}
			catch (SQLiteException ex)
			{
				LANVADEXLogger.Error(LogKey.Client_Database, "Error updating BackupDatabase", ex);
				return false;
			}
		}

		private static bool UpdateFragsDatabase()
		{
			if (!FragsDatabase.Exists())
			{
				FragsDatabase.CreateDatabase();
				return true;
			}
			try
			{
				using (FragsDatabase fragsDatabase = FragsDatabase.OpenForMaintenance(null))
				{
					fragsDatabase.AddMissingTablesAndColumns();
					if (!fragsDatabase.VerifySelects())
						return false;
				}
				return true;
			}
			catch (SQLiteException ex)
			{
				LANVADEXLogger.Error(LogKey.Client_Database, "Error updating FragsDatabase", ex);
				return false;
			}
		}

		private static bool UpdateLineageDatabase()
		{
			if (!LineageDatabase.Exists())
			{
				LineageDatabase.CreateDatabase();
				return true;
			}
			try
			{
				using (LineageDatabase lineageDatabase = LineageDatabase.OpenForMaintenance())
				{
					lineageDatabase.AddMissingTablesAndColumns();
					if (!lineageDatabase.VerifySelects())
						return false;
				}
				return true;
			}
			catch (SQLiteException ex)
			{
				LANVADEXLogger.Error(LogKey.Client_Database, "Error updating LineageDatabase", ex);
				return false;
			}
		}

		private static bool UpdateMessagingDatabase()
		{
			if (!MessagingDatabase.Exists())
			{
				MessagingDatabase.CreateDatabase();
				return true;
			}
			try
			{
				using (MessagingDatabase messagingDatabase = MessagingDatabase.OpenForWrite())
				{
					messagingDatabase.AddMissingTablesAndColumns();
					if (!messagingDatabase.VerifySelects())
						return false;
				}
				return true;
			}
			catch (SQLiteException ex)
			{
				LANVADEXLogger.Error(LogKey.Client_Database, "Error updating MessagingDatabase", ex);
				return false;
			}
		}

	}
}
