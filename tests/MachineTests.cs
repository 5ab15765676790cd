using System;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.Packaging;
using SOLROTIA.Common.Threading;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IncludeExclude.DataFile;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Shared.FragData;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// The machine and drive model, the engine's folders and drop boxes, the include lists, and the
    /// formats frags and chunk lists travel in.
    /// </summary>
    public class MachineTests
    {
        [Fact]
        public void DrivesAreThisMachinesAndHoldTheEnginesFoldersAndDropBoxes()
        {
            TestLog.Ensure();
            LifeboatDrive drive = LocalMachine.LifeboatDrives.Single(d => d.Caption == "C:");
            Assert.Matches("^[0-9A-F]{8}$", drive.VolumeSerialNumber);
            Assert.Equal(drive.VolumeSerialNumber, LifeboatDrive.GetVolumeSerialNumber(@"c:\"));
            Assert.Equal(new System.IO.DriveInfo("/").TotalSize, drive.Size);
            Assert.InRange(drive.FreeSpaceReal, 1, drive.Size);
            Assert.True(drive.IsReady);
            Assert.NotEmpty(drive.FileSystem);

            Guid machine = Guid.NewGuid();
            string root = "/LifeboatStorage/" + machine;
            try
            {
                Assert.Empty(DirVerification.VerifyBackupStructureAndDrives(machine));
                DirVerification.VerifyDropBoxes(3, machine);
                Assert.True(System.IO.Directory.Exists(root + "/Backup/Remote/Storage"));
                Assert.True(System.IO.Directory.Exists(root + "/Backup/Local/Outgoing/2"));
                Assert.False(System.IO.Directory.Exists(root + "/Backup/Local/Outgoing/3"));

                string frag = root + "/Backup/Local/Outgoing/1/" + Guid.NewGuid() + ".0.1.Jacket";
                System.IO.File.WriteAllBytes(frag, new byte[100]);
                var box = new OutgoingDropBox(1, machine);
                Assert.Equal(new[] { System.IO.Path.GetFileName(frag) }, box.GetContents("*.Jacket").Select(System.IO.Path.GetFileName));
                Assert.True(OutgoingDropBoxList.Contains(3, machine, "*.Jacket", new OperationCanceller()));
                Assert.False(OutgoingDropBoxList.Contains(3, machine, "*.Jacket.Sent", new OperationCanceller()));
                Assert.False(box.HasReachedSizeOrAgeThreshold("*.Jacket", 51200, DateTime.Now.AddMinutes(-10)));
                Assert.True(box.HasReachedSizeOrAgeThreshold("*.Jacket", 100, DateTime.Now.AddMinutes(-10)));
                Assert.True(box.HasReachedSizeOrAgeThreshold("*.Jacket", 51200, DateTime.Now.AddMinutes(1)));

                Assert.True(DropBoxTransferSync.Instance.AcquireLock(1));
                Assert.False(DropBoxTransferSync.Instance.AcquireLock(1));
                DropBoxTransferSync.Instance.ReleaseLock(1);
                Assert.True(DropBoxTransferSync.Instance.AcquireLock(1));
                DropBoxTransferSync.Instance.ReleaseLock(1);
            }
            finally
            {
                System.IO.Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TheNearestListedFolderDecidesWhatIsBackedUp()
        {
            TestLog.Ensure();
            string vsn = "T" + Guid.NewGuid().ToString("N").Substring(0, 7);
            try
            {
                DataFileHelper.Include(new TargetState(@"C:\Users", vsn));
                DataFileHelper.Exclude(new TargetState(@"C:\Users\Bob\Temp", vsn));
                var helper = new InclusionStateHelper(vsn);
                Assert.True(helper.IsIncluded(@"C:\Users\Bob\Doc.txt"));
                Assert.False(helper.IsIncluded(@"\Users\Bob\Temp\x.tmp"));
                Assert.True(helper.IsExcluded(@"C:\Windows"));
                Assert.True(helper.HasExplicitlyExcludedDescendent(@"C:\Users"));
                Assert.True(helper.HasExplicitlyIncludedDescendent("C:"));
                Assert.False(helper.HasExplicitlyIncludedDescendent(@"C:\Users"));

                DataFileHelper.Include(new TargetState(@"C:\Users\Bob", vsn));
                helper = new InclusionStateHelper(vsn);
                Assert.True(helper.IsIncluded(@"C:\Users\Bob\Temp\x.tmp"));
                Assert.Equal(new[] { @"\Users" }, helper.IncludeItems);

                DataFileHelper.Exclude(new TargetState(@"C:\Users", vsn));
                Assert.Empty(new InclusionStateHelper(vsn).IncludeItems);
                Assert.True(SOLROTIA.IO.File.Exists(IncludeDataFile.GetFilePath(vsn)));
            }
            finally
            {
                foreach (string file in System.IO.Directory.GetFiles("/usr/share/DigitalLifeboat/IncludeExclude", vsn + ".*"))
                {
                    System.IO.File.Delete(file);
                }
            }
        }

        [Fact]
        public void PackagesAndChunkListsReadBackWhatWasWrittenAndRefuseOtherBytes()
        {
            var package = new PackageVPO();
            package.FragList.Add(new HashedFrag(Guid.NewGuid(), 2, 7, new byte[] { 1, 2, 3 }, "hash"));
            var read = new PackageVPO();
            read.Initialize(package.GetObjectBytes());
            HashedFrag frag = read.FragList.Single();
            Assert.Equal("hash", frag.Hash);
            Assert.Equal(7, frag.Fragment.Description.FragID);
            Assert.Equal(new byte[] { 1, 2, 3 }, frag.Fragment.Data);
            byte[] damaged = package.GetObjectBytes().Take(10).ToArray();
            Assert.Throws<ArgumentException>(() => new PackageVPO().Initialize(damaged));

            var chunks = new ChunkDescriptionList { new ChunkDescription(Guid.NewGuid(), 3), new ChunkDescription(Guid.NewGuid(), 0) };
            var chunksRead = new ChunkDescriptionList();
            chunksRead.Initialize(chunks.GetObjectBytes());
            Assert.Equal(chunks, chunksRead);
            var guids = new PersistedGUIDList { Guid.NewGuid(), Guid.NewGuid() };
            Assert.ThrowsAny<Exception>(() => new ChunkDescriptionList().Initialize(guids.GetObjectBytes()));
        }
    }
}
