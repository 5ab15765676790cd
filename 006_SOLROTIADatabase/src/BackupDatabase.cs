/*
 * Backup database built on BaseDatabase, together with the static helpers that locate, create,
 * rebuild and secure its file. Every instance passes the same static lock object to the base
 * class. GetJoinData hands that same object out so that joined connections serialize against
 * ordinary ones. The public factories differ only in transaction flag, canceller and file path. A
 * rebuild writes to a separate .rebuild file whose presence marks a rebuild in progress, and that
 * file is later moved over the main database file. Creation prepares the application data
 * directory before constructing and disposing an instance.
 */
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Schema;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace SOLROTIA.Database
{
    public class BackupDatabase
        : BaseDatabase
    {
        #region Constants
        #endregion
        #region Declarations
        /// <summary>
        /// Shared by every BackupDatabase instance and returned as BlockingLock by GetJoinData.
        /// </summary>
        private static object backupSyncRoot = new object();
        #endregion

        #region Constructors
        protected BackupDatabase(bool useTransaction, OperationCanceller canceller)
            : base(useTransaction, FileInfoPool.Get(GetBackupDBPath()), LogKey.BackupDll, BackupDatabase.backupSyncRoot, canceller)
        {
        }

        protected BackupDatabase(bool useTransaction)
            : base(useTransaction, FileInfoPool.Get(GetBackupDBPath()), BackupDatabase.backupSyncRoot, LogKey.BackupDll)
        {
        }

        protected BackupDatabase(bool useTransaction, string path)
            : base(useTransaction, FileInfoPool.Get(path), BackupDatabase.backupSyncRoot, LogKey.BackupDll)
        {
        }

        protected BackupDatabase(bool useTransaction, string path, OperationCanceller oc)
            : base(useTransaction, FileInfoPool.Get(path), LogKey.BackupDll, BackupDatabase.backupSyncRoot, oc)
        {
        }
        #endregion

        /// <summary>
        /// JoinName "BackupDB" is the alias that joined SQL uses to address this database's tables,
        /// as in BackupDB.ProtectedFiles.
        /// </summary>
        public static DatabaseJoinData GetJoinData()
        {
            return new DatabaseJoinData()
            {
                BlockingLock = backupSyncRoot,
                DatabasePath = BackupDatabase.GetBackupDBPath(),
                JoinName = "BackupDB"
            };
        }

        #region Factory members
        /// <summary>
        /// Writes go to the .rebuild file, not the live database, until
        /// MoveRebuiltToRegularLocation swaps it in. While that file exists, RebuildInProgress
        /// returns true.
        /// </summary>
        public static BackupDatabase OpenForRebuild(OperationCanceller oc)
        {
            return new BackupDatabase(true, GetRebuiltBackupDBPath(), oc);
        }

        public static BackupDatabase OpenForWrite(OperationCanceller canceller)
        {
            return Open(true, canceller);
        }
        public static BackupDatabase OpenForRead(OperationCanceller canceller)
        {
            return Open(false, canceller);
        }
        /// <summary>
        /// Opens with a transaction and no canceller.
        /// </summary>
        public static BackupDatabase OpenForMaintenance()
        {
            return Open(true, null);
        }
        #endregion

        public static DateTime GetDatabaseCreated()
        {
            FileInfo dbFile = new FileInfo(BackupDatabase.GetBackupDBPath());

            return dbFile.CreationTime;
        }

        /// <summary>
        /// Constructor failures whose result code SQLiteErrorCodeInterpreter classes as a bad
        /// database are logged and turned into CorruptClientDatabaseException after a one-second
        /// wait. Every other SQLiteException is rethrown unchanged.
        /// </summary>
        private static BackupDatabase Open(bool useTransaction, OperationCanceller canceller)
        {
            BackupDatabase bdb = null;
            try
            {
                bdb = new BackupDatabase(useTransaction, canceller);
            }
            catch (SQLiteException se)
            {
                if (SQLiteErrorCodeInterpreter.IsBadDatabase(se.ResultCode))
                {
                    LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.BackupDll, "Error opening backup database.", se);
                    //give users a second with the thrown exception to cancel
                    EngineState.Sleep(1000, canceller);

                    throw new CorruptClientDatabaseException(typeof(BackupDatabase));
                }
                else
                {
                    throw;
                }

            }

            return bdb;
        }
        public static BackupDatabase Open(string path)
        {
            return Open(false, new OperationCanceller());
        }
        /// <summary>
        /// Constructing and disposing an instance is the whole creation step. Any exception is
        /// logged and not rethrown, so callers cannot tell from this method whether the file was
        /// made.
        /// </summary>
        public static void CreateDatabase(string path)
        {
            LANVADEXLogger.Debug(SOLROTIA.Logging.LogKey.BackupDll, string.Format("Creating database {0}", BackupDatabase.GetBackupDBPath()));
            CreateDirectory();

            try
            {
                using (BackupDatabase bdb = new BackupDatabase(false, path))
                {
                    //do nothing
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.BackupDll, "Failure in CreateDatabase()", ex);
            }
        }

        public static void CreateDatabase()
        {
            LANVADEXLogger.Debug(SOLROTIA.Logging.LogKey.BackupDll, string.Format("Creating database {0}", BackupDatabase.GetBackupDBPath()));
            CreateDirectory();

            try
            {
                using (BackupDatabase bdb = new BackupDatabase(false))
                {
                    //do nothing
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.BackupDll, "Failure in CreateDatabase()", ex);
            }
        }

        public static bool Exists()
        {
            return File.Exists(GetBackupDBPath());
        }

        public static bool RebuildInProgress()
        {
            return File.Exists(GetRebuiltBackupDBPath());
        }

        /// <summary>
        /// Adds Modify to the rights of the BUILTIN\Users rule on the database file. It does this
        /// by building a new rule with the widened rights, swapping it for the old one in the list
        /// and writing the whole list back. The lookup expects such a rule to be present.
        /// </summary>
        public static void SetDBPermissions()
        {
            LANVADEXLogger.Debug(SOLROTIA.Logging.LogKey.BackupDll, "Updating database permissions");

            List<AccessRule2> accessRules = Accessor.GetAccessRules(BackupDatabase.GetBackupDBPath());

            //find the users rule and add the write
            AccessRule2 usersRule = accessRules.Find(m => m.IdentityReferenceValue == "BUILTIN\\Users");
            System.Security.AccessControl.FileSystemRights p = usersRule.FileSystemRights | System.Security.AccessControl.FileSystemRights.Modify;
            accessRules.Remove(usersRule);
            AccessRule2 newRule = new AccessRule2(usersRule.AccessControlType, p,
                usersRule.IdentityReferenceValue, usersRule.InheritanceFlags, usersRule.IsInherited,
                usersRule.PropagationFlags);
            accessRules.Add(newRule);

            Accessor.SetAccessRules(BackupDatabase.GetBackupDBPath(), accessRules);
        }

        public static bool DeleteDatabase()
        {
            return Delete(BackupDatabase.GetBackupDBPath(), null);
        }

        /// <summary>
        /// AppDataPath is joined to a leading backslash, so it is expected without a trailing one.
        /// For example, a path of C:\Data gives C:\Data\Backup.s3db.
        /// </summary>
        public static string GetBackupDBPath()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, @"\Backup.s3db");
        }

        private static string GetRebuiltBackupDBPath()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, @"\Backup.s3db.rebuild");
        }

        /// <summary>
        /// The overwrite flag replaces any existing main database file with the rebuilt one.
        /// </summary>
        public static void MoveRebuiltToRegularLocation()
        {
            File.Move(GetRebuiltBackupDBPath(), GetBackupDBPath(), true);
        }

        /// <summary>
        /// Resetting is delegated to BackupDatabaseGroup.ResetDatabases, which the base class calls
        /// through this override.
        /// </summary>
        protected override void ResetDatabase()
        {
            BackupDatabaseGroup.ResetDatabases();
        }

        protected override bool IsDatabaseRecoverable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The two schemas this database owns are Drives and ClientSourceFiles.
        /// </summary>
        public override IEnumerable<SchemaDefinition> MyTables
        {
            get
            {
                return
                    new SchemaDefinition[]
                    {
                        new DrivesSchema(),
                        new ClientSourceFilesSchema(),
                    };
            }
        }

        #region Helpers
        /// <summary>
        /// Walks each cumulative prefix of AppDataPath, clears ReadOnly on those that already
        /// exist, then creates the full path if it is missing. For example, C:\A\B splits into C:,
        /// A and B, and the loop checks C:\A and then C:\A\B.
        /// </summary>
        private static void CreateDirectory()
        {
            string[] directories = Globals.AppDataPath.Split('\\');

            //Possible userDirectory to C:\Documents and Settings is accounted for
            string currentPath = directories[0];

            // Start at index = 1 to track last possibility of Unicode directory
            for (int index = 1; index < directories.Length; index++)
            {
                currentPath += @"\" + directories[index];
                if (Directory.Exists(currentPath))
                {
                    // This will throw Access Denied if attributes can't be read
                    FileAttributes attributes = File.GetAttributes(currentPath);
                    // Attributes are written only when ReadOnly is actually set, so unaffected
                    // directories cost a single read.
                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        // Only perform I/O call to set attributes
                        // if it needs to be changed
                        File.SetAttributes(currentPath, attributes & (~FileAttributes.ReadOnly));
                    }
                }
            }

            if (!Directory.Exists(Globals.AppDataPath))
            {
                Directory.CreateDirectory(Globals.AppDataPath);
                // A freshly created directory also has ReadOnly cleared, matching the treatment of
                // the existing directories above.
                File.SetAttributes(Globals.AppDataPath, File.GetAttributes(Globals.AppDataPath) & (~FileAttributes.ReadOnly));
            }
        }
        #endregion
    }

}
