using System;
using System.Linq;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Backup.Task;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IncludeExclude.DataFile;
using SOLROTIA.Shared;
using SOLROTIA.Stubs.ControlServer;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// The backup job: the backup set is scanned into the Backup database and packed into frags in
    /// the outgoing drop boxes.
    /// </summary>
    public class BackupTests
    {
        /// <summary>
        /// This machine in an AppDomain of its own, registered with the stand-in control server as
        /// setup registers it (CurrentConfig loads that registration).
        /// </summary>
        public sealed class Machine : MarshalByRefObject
        {
            public void Run(string controlServerName)
            {
                TestLog.Ensure();
                Assert.Equal(RegisterMachineStatus2.MachineRegistered, SOLROTIA.Stubs.Register.Program.RegisterMachine(controlServerName, "alice", "secret", "this"));
                new BackupTests().PackTheBackupSet();
            }
        }

        [Fact]
        public void AFolderInTheBackupSetIsScannedAndEachFileIsPackedIntoFragsInOutgoing()
        {
            TestLog.Ensure();
            var settings = new Settings { Address = "http://localhost:" + ControlServerTests.FreePort() + "/" };
            settings.Accounts["alice"] = "secret";
            StandInControlServer server = StandInControlServer.Start(settings);
            try
            {
                AppDomain domain = AppDomain.CreateDomain("backup", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                ((Machine)domain.CreateInstanceAndUnwrap(typeof(Machine).Assembly.FullName, typeof(Machine).FullName)).Run(settings.ControlServerName);
            }
            finally
            {
                server.Dispose();
            }
        }

        private void PackTheBackupSet()
        {
            if (!BackupDatabase.Exists())
                BackupDatabase.CreateDatabase();
            if (!FragsDatabase.Exists())
                FragsDatabase.CreateDatabase();
            DatabaseUpdater.UpdateDatabases();
            // What MasterEngine does as it starts: drive rows, backup folders, drop boxes, the
            // account's features from the control server.
            Guid machine = CurrentConfig.Instance.MachineStorageName;
            LocalMachine.LifeboatDriveLoop(new DriveTableUpdater(false));
            Assert.Empty(DirVerification.VerifyBackupStructureAndDrives(machine));
            DirVerification.VerifyDropBoxes(ErasureCodeCounts.MaxFragsPossible, machine);
            EngineState.Instance.CurrentFeatureStatus = AccountStatusRuleEngine.GetFeatures(AccountStatusCache.CachedStatus, new OperationCanceller());

            string folder = "/tmp/backupset-" + Guid.NewGuid().ToString("N");
            string vsn = LifeboatDrive.GetVolumeSerialNumber(@"c:\");
            System.IO.Directory.CreateDirectory(folder);
            var random = new Random(3);
            byte[] binary = new byte[300000];
            random.NextBytes(binary);
            System.IO.File.WriteAllBytes(folder + "/photo.jpg", binary);
            System.IO.File.WriteAllText(folder + "/notes.txt", string.Concat(Enumerable.Repeat("the same line again\n", 5000)));
            System.IO.File.WriteAllText(folder + "/empty.txt", "");
            string winFolder = "C:" + folder.Replace('/', '\\');
            try
            {
                DataFileHelper.Include(new TargetState(winFolder, vsn));
                var oc = new OperationCanceller();
                new MonitorManager(oc).FindBackupSetChanges(true);

                var files = new[] { winFolder + @"\photo.jpg", winFolder + @"\notes.txt" }
                    .Select(path => ClientSourceFile.SelectByFullPath(path, vsn, oc, FileState.Principle)).ToList();
                Assert.All(files, Assert.NotNull);
                Assert.All(files, csf => Assert.Equal(ProcessState.PendingBackup, csf.ProcessState));

                new BackupOrganizer(oc).BackupAndRepairScannedFiles();

                foreach (ClientSourceFile scanned in files)
                {
                    ClientSourceFile csf = ClientSourceFile.SelectByStorageName(scanned.StorageName.ToString(), oc);
                    Assert.Equal(ProcessState.PendingTransfer, csf.ProcessState);
                    Assert.True(csf.SourceCount > 0 && csf.ErasureCount > 0);
                    var frags = OutgoingDropBoxList.GetContents(csf.StorageName + "*.Jacket", oc).ToList();
                    Assert.Equal(csf.SplitCount * (csf.SourceCount + csf.ErasureCount), frags.Count);
                    Assert.All(frags, frag => Assert.True(IO.File.GetLength(frag) > 0));
                }

                // The empty file, skipped by the backup, is not scanned in again.
                new MonitorManager(oc).FindBackupSetChanges(true);
                Assert.Single(ClientSourceFile.SelectByFullPaths(new[] { winFolder + @"\empty.txt" }, vsn, oc,
                    FileState.Principle, FileState.Deleted, FileState.Modified, FileState.Excluded, FileState.Unavailable));
            }
            finally
            {
                DataFileHelper.Exclude(new TargetState(winFolder, vsn));
                System.IO.Directory.Delete(folder, true);
            }
        }
    }
}
