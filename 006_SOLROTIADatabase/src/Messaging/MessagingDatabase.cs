/*
 * Manages the messaging SQLite file, which holds the single user-messages table. Write connections
 * open with a transaction; read connections open without one and are visible only within the
 * assembly. A static lock serialises all access and deletion. Since the file is non-recoverable, a
 * reset deletes it and creates a new empty one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLROTIA.Database.Messaging;
using SOLROTIA.Database.Messaging.Schema;
using SOLROTIA.Database.Schema;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Messaging
{
    public class MessagingDatabase : BaseDatabase
    {
        #region Table Creation And Implementation.
        /// <summary>
        /// Tables that are created in this database
        /// </summary>
        override public IEnumerable<SchemaDefinition> MyTables
        {
            get
            {
                return new SchemaDefinition[]{
                    new UserMessagesSchema()
                };
            }
        }

        protected override bool IsDatabaseRecoverable
        {
            // Not recoverable, so ResetDatabase replaces the file instead of repairing it.
            get { return false; }
        }
        #endregion

        #region Static Instantiation
        /// <summary>
        /// Serialises every messaging connection and DeleteDatabase.
        /// </summary>
        private static object messageSyncRoot = new object();

        protected MessagingDatabase(bool useTransaction)
            : base(useTransaction, FileInfoPool.Get(GetMessagingDBPath()), messageSyncRoot, LogKey.Messaging)
        {
        }

        public static MessagingDatabase OpenForWrite()
        {
            return new MessagingDatabase(true);
        }

        internal static MessagingDatabase OpenForRead()
        {
            return new MessagingDatabase(false);
        }

        public static void CreateDatabase()
        {
            LANVADEXLogger.Debug(LogKey.DBCreation, string.Format("Creating database {0}", GetMessagingDBPath()));

            try
            {
                // Creation is just opening and disposing a connection; errors are logged and
                // swallowed.
                using (new MessagingDatabase(false))
                {
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.DBConnection, "Failure in CreateDatabase()", ex);
            }
        }

        public static void DeleteDatabase()
        {
            BaseDatabase.Delete(GetMessagingDBPath(), messageSyncRoot);
        }

        public static bool Exists()
        {
            return SOLROTIA.IO.File.Exists(GetMessagingDBPath());
        }

        private static DateTime CreationDate()
        {
            // Returns the file system's creation time for the messaging file.
            FileInfo fileInfo = new FileInfo(GetMessagingDBPath());
            return fileInfo.CreationTime;
        }

        private static string GetMessagingDBPath()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, "\\Messaging.s3db");
        }
        #endregion

        protected override void ResetDatabase()
        {
            // Deletes before creating, so every stored message is discarded.
            DeleteDatabase();
            CreateDatabase();
        }
    }
}
