using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Messaging;
using SOLROTIA.Database.Restore;
using SOLROTIA.Shared.FragData;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// The engine's SQLite databases under the app data folder (/usr/share/DigitalLifeboat here).
    /// </summary>
    public class DatabaseTests
    {
        private const string AppData = "/usr/share/DigitalLifeboat/";

        /// <summary>
        /// What MasterEngine.EnsureDatabases and then AreCorruptDBs do as the engine starts.
        /// </summary>
        private static void StartEngineDatabases()
        {
            if (!BackupDatabase.Exists() && !BackupDatabase.RebuildInProgress())
                BackupDatabase.CreateDatabase();
            if (!MessagingDatabase.Exists())
                MessagingDatabase.CreateDatabase();
            if (!FragsDatabase.Exists() && !FragsDatabase.RebuildInProgress())
                FragsDatabase.CreateDatabase();
            if (!LineageDatabase.Exists())
                LineageDatabase.CreateDatabase();
            DatabaseUpdater.UpdateDatabases();
        }

        [Fact]
        public void EngineStartCreatesAndChecksTheDatabasesAndReportsACorruptBackupDatabase()
        {
            TestLog.Ensure();
            StartEngineDatabases();
            foreach (string name in new[] { "Backup", "Frags", "Lineage", "Messaging", "Restore" })
            {
                Assert.True(System.IO.File.Exists(AppData + name + ".s3db"), name);
            }
            Assert.True(RestoreDatabase.Exists());

            var garbage = new byte[16384];
            new Random(7).NextBytes(garbage);
            System.IO.File.WriteAllBytes(AppData + "Backup.s3db", garbage);
            try
            {
                var corrupt = Assert.Throws<CorruptClientDatabaseException>(() => StartEngineDatabases());
                Assert.Equal(typeof(BackupDatabase), corrupt.DatabaseType);
            }
            finally
            {
                BackupDatabase.DeleteDatabase();
                StartEngineDatabases();
            }
        }

        [Fact]
        public void FragsStoredOnAPeerAreRecordedAndDeleted()
        {
            TestLog.Ensure();
            StartEngineDatabases();
            var oc = new OperationCanceller();
            Guid peer = Guid.NewGuid(), file = Guid.NewGuid();
            int peerID = new StorageMachineUpdater(peer, oc).AddOrSelect();
            var frags = Enumerable.Range(0, 3).Select(i => new FragDescription(file, 1, i)).ToList();

            Assert.True(SourcedFragsHelper.InsertOrIgnoreFragDescriptions(frags, peerID, oc));
            Assert.Equal(3, SourcedFragsHelper.GetFragDescriptions(peer, oc).Count);

            SourcedFragsHelper.DeleteFragDescriptions(frags.Take(2), peer, oc);
            Assert.Equal(2, SourcedFragsHelper.GetFragDescriptions(peer, oc).Single().FragID);
            SourcedFragsHelper.DeleteSourcedFragsByMachineID(peerID, oc);
        }
    }
}
