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
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IncludeExclude.DataFile;
using SOLROTIA.Shared;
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
        /// The registration the engine reads its machine name and keys from, made as setup makes it
        /// when this machine has none yet.
        /// </summary>
        private static void EnsureRegistration()
        {
            if (!System.IO.File.Exists("/usr/share/DigitalLifeboat/Config2.dat"))
            {
                var random = new Random();
                byte[] iv = new byte[16], key = new byte[32];
                random.NextBytes(iv);
                random.NextBytes(key);
                Registration.SaveRegistrationData("localhost", Guid.NewGuid(), "password", new[] { iv, key });
            }
        }

        [Fact]
        public void AFolderInTheBackupSetIsScannedAndEachFileIsPackedIntoFragsInOutgoing()
        {
            TestLog.Ensure();
            EnsureRegistration();
            if (!BackupDatabase.Exists())
                BackupDatabase.CreateDatabase();
            if (!FragsDatabase.Exists())
                FragsDatabase.CreateDatabase();
            DatabaseUpdater.UpdateDatabases();
            // What MasterEngine does as it starts: drive rows, backup folders, drop boxes.
            Guid machine = CurrentConfig.Instance.MachineStorageName;
            LocalMachine.LifeboatDriveLoop(new DriveTableUpdater(false));
            Assert.Empty(DirVerification.VerifyBackupStructureAndDrives(machine));
            DirVerification.VerifyDropBoxes(ErasureCodeCounts.MaxFragsPossible, machine);
            EngineState.Instance.CurrentFeatureStatus = new ClientFeatureStatus(true, true, true);

            string folder = "/tmp/backupset-" + Guid.NewGuid().ToString("N");
            string vsn = LifeboatDrive.GetVolumeSerialNumber(@"c:\");
            System.IO.Directory.CreateDirectory(folder);
            var random = new Random(3);
            byte[] binary = new byte[300000];
            random.NextBytes(binary);
            System.IO.File.WriteAllBytes(folder + "/photo.jpg", binary);
            System.IO.File.WriteAllText(folder + "/notes.txt", string.Concat(Enumerable.Repeat("the same line again\n", 5000)));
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
            }
            finally
            {
                DataFileHelper.Exclude(new TargetState(winFolder, vsn));
                System.IO.Directory.Delete(folder, true);
            }
        }
    }
}
