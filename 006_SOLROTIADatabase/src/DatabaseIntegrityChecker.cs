/*
 * Checks the client's SQLite databases for corruption. The restore and messaging databases are
 * repaired in place: each is opened for write, checked and closed. If the check fails or throws an
 * SQLiteException, the database is deleted and recreated empty, so its contents are lost. The
 * frags, lineage and backup checks only report, returning true when the check fails, and leave the
 * response to the caller. Those three do not catch exceptions, so a failure while opening or
 * checking propagates.
 */
using System.Data.SQLite;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Messaging;
using SOLROTIA.Database.Restore;
using SOLROTIA.Logging;

namespace SOLROTIA.Database
{
	public static class DatabaseIntegrityChecker
	{
		public static void EnsureRestoreDBIntegrity()
		{
			try
			{
				IntegrityCheckResult integrityCheckResult;
				// The result is captured inside the using block so the connection is closed before
				// DeleteDatabase runs on the file.
				using (RestoreDatabase restoreDatabase = RestoreDatabase.OpenForWrite())
					integrityCheckResult = restoreDatabase.DoIntegrityCheck();
				if (!integrityCheckResult.Success)
				{
					LANVADEXLogger.Warn(LogKey.Client_Database, "Corrupt RestoreDatabase: " + integrityCheckResult.Message);
					RestoreDatabase.DeleteDatabase();
					RestoreDatabase.CreateDatabase();
				}
			}
			catch (SQLiteException ex)
			{
				// Opening or checking a damaged file can throw instead of returning a failed
				// result, and that case gets the same delete and recreate.
				LANVADEXLogger.Warn(LogKey.Client_Database, "Corrupt RestoreDatabase: " + ex.Message);
				RestoreDatabase.DeleteDatabase();
				RestoreDatabase.CreateDatabase();
			}
		}

		public static void EnsureMessageDBIntegrity()
		{
			try
			{
				IntegrityCheckResult integrityCheckResult;
				using (MessagingDatabase messagingDatabase = MessagingDatabase.OpenForWrite())
					integrityCheckResult = messagingDatabase.DoIntegrityCheck();
				if (!integrityCheckResult.Success)
				{
					LANVADEXLogger.Warn(LogKey.Client_Database, "Corrupt MessagingDatabase: " + integrityCheckResult.Message);
					MessagingDatabase.DeleteDatabase();
					MessagingDatabase.CreateDatabase();
				}
			}
			catch (SQLiteException ex)
			{
				LANVADEXLogger.Warn(LogKey.Client_Database, "Corrupt MessagingDatabase: " + ex.Message);
				MessagingDatabase.DeleteDatabase();
				MessagingDatabase.CreateDatabase();
			}
		}

		public static bool IsFragsDBCorrupt()
		{
			IntegrityCheckResult integrityCheckResult;
			// Null is passed where other calls in this code pass an OperationCanceller.
			using (FragsDatabase fragsDatabase = FragsDatabase.OpenForWrite(null))
				integrityCheckResult = fragsDatabase.DoIntegrityCheck();
			return !integrityCheckResult.Success;
		}

		public static bool IsLineageDBCorrupt()
		{
			IntegrityCheckResult integrityCheckResult;
			using (LineageDatabase lineageDatabase = LineageDatabase.OpenForWrite())
				integrityCheckResult = lineageDatabase.DoIntegrityCheck();
			return !integrityCheckResult.Success;
		}

		public static bool IsBackupDBCorrupt()
		{
			IntegrityCheckResult integrityCheckResult;
			using (BackupDatabase backupDatabase = BackupDatabase.OpenForWrite(null))
				integrityCheckResult = backupDatabase.DoIntegrityCheck();
			return !integrityCheckResult.Success;
		}

	}
}
