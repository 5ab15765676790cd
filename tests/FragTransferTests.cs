using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SOLROTIA.Backup;
using SOLROTIA.Backup.BookkeepingTasks;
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
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Engine;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IncludeExclude.DataFile;
using SOLROTIA.Listener;
using SOLROTIA.Maintenance.ScheduledTasks;
using SOLROTIA.P2P;
using SOLROTIA.Shared;
using SOLROTIA.Storage.List;
using SOLROTIA.Stubs.ControlServer;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// Machine A backs a folder up to machine B: A packs and sends, B stores and tells the control
    /// server. Each machine lives in its own AppDomain (the transport is static) with its own
    /// registration, through the stand-in control server and stubs/P2PServers.
    /// </summary>
    public class FragTransferTests
    {
        public class Machine : MarshalByRefObject
        {
            readonly OperationCanceller oc = new OperationCanceller();
            readonly Heartbeater heartbeater = new Heartbeater();

            /// <summary>Registers this machine as setup does (CurrentConfig loads it once); its storage name.</summary>
            public Guid Install(string controlServerName, string name, string passwordsFile)
            {
                TestLog.Ensure();
                Assert.Equal(RegisterMachineStatus2.MachineRegistered, SOLROTIA.Stubs.Register.Program.RegisterMachine(controlServerName, "alice", "secret", name, passwordsFile));
                Guid storageName = CurrentConfig.Instance.MachineStorageName;
                if (!BackupDatabase.Exists())
                    BackupDatabase.CreateDatabase();
                if (!FragsDatabase.Exists())
                    FragsDatabase.CreateDatabase();
                DatabaseUpdater.UpdateDatabases();
                LocalMachine.LifeboatDriveLoop(new DriveTableUpdater(false));
                Assert.Empty(DirVerification.VerifyBackupStructureAndDrives(storageName));
                DirVerification.VerifyDropBoxes(ErasureCodeCounts.MaxFragsPossible, storageName);
                EngineState.Instance.CurrentFeatureStatus = AccountStatusRuleEngine.GetFeatures(AccountStatusCache.CachedStatus, new OperationCanceller());
                return storageName;
            }

            /// <summary>Two heartbeats, as the engine's: the second after the storage size is known.</summary>
            public bool Heartbeat()
            {
                heartbeater.Heartbeat(false, false);
                Thread.Sleep(3000);
                heartbeater.Heartbeat(false, false);
                return P2PTransportProxy.Instance.IsRegistered;
            }

            public void Listen()
            {
                new P2PEventHandler().Start();
            }

            /// <summary>Scans and packs the folder; the number of frags in outgoing.</summary>
            public int Pack(string winFolder)
            {
                DataFileHelper.Include(new TargetState(winFolder, LifeboatDrive.GetVolumeSerialNumber(@"c:\")));
                new MonitorManager(oc).FindBackupSetChanges(true);
                new BackupOrganizer(oc).BackupAndRepairScannedFiles();
                DataFileHelper.Exclude(new TargetState(winFolder, LifeboatDrive.GetVolumeSerialNumber(@"c:\")));
                return OutgoingDropBoxList.GetContents("*.Jacket", oc).Count();
            }

            /// <summary>
            /// Runs the transfer worker until the folder's files are protected (their sent frags
            /// settled, SentFragProcessor); what is left in the drop boxes.
            /// </summary>
            public int Transfer(string winFolder, int seconds)
            {
                var controller = new TransferController(1);
                controller.Start();
                string vsn = LifeboatDrive.GetVolumeSerialNumber(@"c:\");
                var watch = Stopwatch.StartNew();
                while (ClientSourceFilesList.GetUnprotectedFileCount(vsn, winFolder, oc) > 0 && watch.Elapsed.TotalSeconds < seconds)
                {
                    Thread.Sleep(1000);
                }
                controller.CancelAsync();
                controller.Stop();
                return OutgoingDropBoxList.GetContents("*.Jacket*", oc).Count();
            }

            /// <summary>The bookkeeping tasks that tell the control server of storage machines and source files.</summary>
            public bool Bookkeeping()
            {
                return new UpdateServerStorageMachinesTask(oc).Run() & new UpdateServerSourceFilesTask(oc).Run();
            }

            /// <summary>
            /// The stored-frag verification (RSV), with the storage machines' rows dated back past the
            /// five days SendRSVRequests waits: whether the answer came in a minute, freed the
            /// machine's lock and went up with the RSV stats.
            /// </summary>
            public bool VerifyStorage(Guid storage)
            {
                FragsHelper.ExecuteNonQuery("UPDATE StorageMachines SET Created = datetime('now','localtime','-6 days')", oc);
                Assert.True(new SendRSVRequests(oc).Run());
                Func<bool> unanswered = () => StorageMachineList.GetAllByLastRSVResponseDate(DateTime.Now.AddMinutes(-1), oc).Any(m => m.StorageName == storage);
                var watch = Stopwatch.StartNew();
                while (unanswered() && watch.Elapsed.TotalSeconds < 60)
                    Thread.Sleep(1000);
                return !unanswered() && !StorageTargetSync.Instance.IsInUse(storage) && new UploadRSVStats(oc).Run();
            }

            /// <summary>The source's frags in this machine's repository that match its dictionary.</summary>
            public int StoredFrom(Guid source)
            {
                return new StoredFragRetriever(source, CurrentConfig.Instance.MachineStorageName, oc).GetValidatedFrags().Count();
            }
        }

        static Machine Start(string name, string dir, string p2pHost)
        {
            string config = Path.Combine(dir, name + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"P2PServerHost\" value=\"" + p2pHost + "\"/></appSettings></configuration>");
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("machine-" + name, null, setup);
            return (Machine)domain.CreateInstanceAndUnwrap(typeof(Machine).Assembly.FullName, typeof(Machine).FullName);
        }

        [Fact]
        public void FilesInTheBackupSetOfOneMachineAreStoredAsFragsOnTheOther()
        {
            TestLog.Ensure();
            string dir = Path.Combine(TestLog.LogPath, "transfer");
            Directory.CreateDirectory(dir);
            var settings = ControlServerTests.AliceSettings(Path.Combine(dir, "state.xml"));
            StandInControlServer server = StandInControlServer.Start(settings);
            string folder = "/tmp/backupset-" + Guid.NewGuid().ToString("N");
            P2PStandIns servers = null;
            Guid a = Guid.Empty, b = Guid.Empty;
            try
            {
                string passwords = Path.Combine(dir, "passwords");
                servers = new P2PStandIns(passwords);

                Directory.CreateDirectory(folder);
                var random = new Random(16);
                for (int i = 0; i < 3; i++)
                {
                    byte[] content = new byte[1000000];
                    random.NextBytes(content);
                    File.WriteAllBytes(folder + "/file" + i + ".bin", content);
                }

                Machine source = Start("a", dir, servers.Host);
                a = source.Install(settings.ControlServerName, "a", passwords);
                Machine storage = Start("b", dir, servers.Host);
                b = storage.Install(settings.ControlServerName, "b", passwords);
                string winFolder = "C:" + folder.Replace('/', '\\');
                int frags = source.Pack(winFolder);
                Assert.True(frags > 0);

                Assert.True(storage.Heartbeat());
                storage.Listen();
                Assert.True(source.Heartbeat());
                Assert.Equal(0, source.Transfer(winFolder, 120));
                Assert.Equal(frags, storage.StoredFrom(a));
                Assert.True(source.Bookkeeping());

                ControlServerState state = ControlServerState.Load(settings.StateFile);
                Assert.Contains(a, state.Machines[b].SourceMachines);
                Assert.Contains(b, state.Machines[a].StorageMachines);
                var reported = state.Machines[a].SourceFiles.Where(f => f.SourceName.StartsWith(winFolder)).ToList();
                Assert.Equal(3, reported.Count);
                Assert.All(reported, f => Assert.Equal((byte)ProcessState.ProcessComplete, f.ProcessStateID));

                source.Listen();
                Assert.True(source.VerifyStorage(b));
                Assert.Equal(1, ControlServerState.Load(settings.StateFile).Machines[a].RSVMachinesReconciled);
            }
            finally
            {
                if (servers != null)
                    servers.Dispose();
                server.Dispose();
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                foreach (Guid machine in new[] { a, b }.Where(m => m != Guid.Empty && Directory.Exists("/LifeboatStorage/" + m)))
                    Directory.Delete("/LifeboatStorage/" + machine, true);
            }
        }
    }
}
