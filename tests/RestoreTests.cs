using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer;
using SOLROTIA.ControlServer.BackupService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Maintenance.DatabaseRecovery;
using SOLROTIA.Maintenance.ScheduledTasks;
using SOLROTIA.Stubs.ControlServer;
using System.Linq;
using SOLROTIA.Backup;
using SOLROTIA.Backup.BookkeepingTasks;
using SOLROTIA.Backup.ScheduledTasks;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Backup.Task;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.Engine;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IncludeExclude.DataFile;
using SOLROTIA.Listener;
using SOLROTIA.P2P;
using SOLROTIA.Restore;
using SOLROTIA.Shared;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// Restore (014) and maintenance (011).
    /// </summary>
    public class RestoreTests
    {
        /// <summary>The clock check, in an AppDomain whose config points it at the stand-in.</summary>
        public class Clock : MarshalByRefObject
        {
            /// <summary>Whether the time served is this machine's; whether it was found wrong; whether it was set.</summary>
            public string Check()
            {
                var sync = new SyncTimeWithServer(new OperationCanceller());
                double off = (sync.GetNISTTime() - DateTime.UtcNow).TotalSeconds;
                return (Math.Abs(off) < 2) + "/" + sync.SystemTimeIncorrent() + "/" + sync.SetSystemTime(DateTime.UtcNow.AddHours(1));
            }
        }

        /// <summary>
        /// This machine, registered with the control server in its own AppDomain (so CurrentConfig
        /// is read from this registration).
        /// </summary>
        public class Machine : MarshalByRefObject
        {
            public void Register(string controlServerName)
            {
                TestLog.Ensure();
                SOLROTIA.Stubs.Register.Program.RegisterMachine(controlServerName, "alice", "secret", "this");
            }

            /// <summary>
            /// Backs a file's record up to the control server, finds the Backup database corrupt as
            /// the engine's start does (MasterEngine.AreCorruptDBs), rebuilds it and tells (as text, to
            /// cross the AppDomain) which database was corrupt, whether the rebuild ended and the
            /// path the rebuilt database holds for the file (uploaded unrated, as the client does).
            /// </summary>
            public string BackUpCorruptAndRebuild(string file)
            {
                var storageName = Guid.NewGuid();
                string source = "C:" + file.Replace('/', '\\');
                using (var proxy = new BackupProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                {
                    proxy.UpdateSourceFiles(new System.Collections.Generic.List<ServerSourceFile2> { new ServerSourceFile2 {
                        StorageName = storageName, SourceName = source, DriveVSN = LocalMachine.LifeboatDrives[0].VolumeSerialNumber,
                        SizeBytes = new FileInfo(file).Length, FileStateID = 1, ProcessStateID = 1, FileStateModifiedDate = DateTime.Now,
                        ContentHash = "hash", ContentHashType = 1, IsCompressed = false, ErasureCount = 4, SourceCount = 8, SplitCount = 1,
                        ReliabilityRating = -1 } });
                }

                if (!BackupDatabase.Exists())
                    BackupDatabase.CreateDatabase();
                var garbage = new byte[16384];
                new Random(7).NextBytes(garbage);
                File.WriteAllBytes(BackupDatabase.GetBackupDBPath().Replace('\\', '/'), garbage);
                string corrupt = null;
                try
                {
                    DatabaseUpdater.UpdateDatabases();
                }
                catch (CorruptClientDatabaseException e)
                {
                    corrupt = e.DatabaseType.Name;
                }

                var done = new ManualResetEvent(false);
                var rebuilder = new BackupDatabaseRebuilder();
                rebuilder.OnRebuildComplete += (s, e) => done.Set();
                rebuilder.Start();
                bool ended = done.WaitOne(300000) && !BackupDatabase.RebuildInProgress();
                ClientSourceFile rebuilt = ClientSourceFile.SelectByStorageName(storageName.ToString(), new OperationCanceller());
                return corrupt + "/" + ended + "/" + (rebuilt == null ? null : rebuilt.FullPath);
            }
        }

        /// <summary>
        /// A partial restore of this machine as the client's restore panel starts it; whether its
        /// file list was loaded (the panel's wait ended) and whether OnError came, as text.
        /// </summary>
        public class PartialRestore : MarshalByRefObject
        {
            bool error;

            public void Start(string controlServerName, bool withAFileNotYetCounted)
            {
                TestLog.Ensure();
                SOLROTIA.Stubs.Register.Program.RegisterMachine(controlServerName, "alice", "secret", "this");
                if (withAFileNotYetCounted)
                {
                    using (var proxy = new BackupProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                    {
                        proxy.UpdateSourceFiles(new List<ServerSourceFile2> { new ServerSourceFile2 { StorageName = Guid.NewGuid(), SourceName = @"C:\not-yet-counted.txt",
                            SizeBytes = 1, FileStateID = 1, ProcessStateID = 1, FileStateModifiedDate = DateTime.Now, ErasureCount = -1, SourceCount = -1, SplitCount = -1 } });
                    }
                }
                RestoreEngine.Instance.OnError += (s, e) => error = true;
                RestoreEngine.Instance.GetFilesForPartialRestore(CurrentConfig.Instance.MachineStorageName);
            }

            public string Wait(int seconds)
            {
                var watch = Stopwatch.StartNew();
                while (!RestoreEngine.Instance.IsInitializationComplete && !error && watch.Elapsed.TotalSeconds < seconds)
                    Thread.Sleep(300);
                try
                {
                    return RestoreEngine.Instance.IsInitializationComplete + "/" + error;
                }
                finally
                {
                    RestoreEngine.Instance.Stop();
                }
            }
        }

        [Fact]
        public void APartialRestoreTheControlServerRefusesEndsWithAnError()
        {
            TestLog.Ensure();
            var settings = ControlServerTests.AliceSettings(Path.Combine(TestLog.LogPath, "partial-state.xml"));
            StandInControlServer server = StandInControlServer.Start(settings);
            PartialRestore restore = InDomain<PartialRestore>("partial");
            try
            {
                restore.Start(settings.ControlServerName, false);
            }
            finally
            {
                // The server answers no more while the restore loads its list.
                server.Dispose();
            }
            Assert.Equal("False/True", restore.Wait(120));
        }

        /// <summary>
        /// A file whose counts were not yet recorded (-1) when it was backed up fails its batch of
        /// the file list: the restore ends with an error, not with the file left out.
        /// </summary>
        [Fact]
        public void APartialRestoreWhoseFileListCannotAllBeStoredEndsWithAnError()
        {
            TestLog.Ensure();
            var settings = ControlServerTests.AliceSettings(Path.Combine(TestLog.LogPath, "uncounted-state.xml"));
            StandInControlServer server = StandInControlServer.Start(settings);
            try
            {
                PartialRestore restore = InDomain<PartialRestore>("uncounted");
                restore.Start(settings.ControlServerName, true);
                Assert.Equal("False/True", restore.Wait(120));
            }
            finally
            {
                server.Dispose();
            }
        }

        /// <summary>
        /// A machine with its own registration in its own AppDomain (the transport is static),
        /// backing up to and restoring from the other through the stand-ins.
        /// </summary>
        public class Peer : MarshalByRefObject
        {
            readonly OperationCanceller oc = new OperationCanceller();

            /// <summary>This domain's registration (loaded once by CurrentConfig) and what the engine sets up as it starts.</summary>
            public void Install(string controlServerName, Guid storageName, string password, byte[][] cryptoData)
            {
                TestLog.Ensure();
                Registration.SaveRegistrationData(controlServerName, storageName, password, cryptoData);
                Assert.Equal(storageName, CurrentConfig.Instance.MachineStorageName);
                // A new machine: what other tests of this process left in the same database files is not its own.
                BackupDatabase.DeleteDatabase();
                FragsDatabase.DeleteDatabase();
                BackupDatabase.CreateDatabase();
                FragsDatabase.CreateDatabase();
                DatabaseUpdater.UpdateDatabases();
                LocalMachine.LifeboatDriveLoop(new DriveTableUpdater(false));
                DirVerification.VerifyBackupStructureAndDrives(storageName);
                DirVerification.VerifyDropBoxes(ErasureCodeCounts.MaxFragsPossible, storageName);
                EngineState.Instance.CurrentFeatureStatus = AccountStatusRuleEngine.GetFeatures(AccountStatusCache.CachedStatus, new OperationCanceller());
            }

            public void Heartbeat()
            {
                // Two heartbeats, as the engine's: the second after the storage size is known.
                var heartbeater = new Heartbeater();
                heartbeater.Heartbeat(false, false);
                Thread.Sleep(3000);
                heartbeater.Heartbeat(false, false);
            }

            public void Listen()
            {
                new P2PEventHandler().Start();
            }

            /// <summary>Packs the folder, sends its frags to the storage peer and tells the control server (bookkeeping).</summary>
            public bool BackUp(string winFolder)
            {
                string vsn = LifeboatDrive.GetVolumeSerialNumber(@"c:\");
                DataFileHelper.Include(new TargetState(winFolder, vsn));
                new MonitorManager(oc).FindBackupSetChanges(true);
                new BackupOrganizer(oc).BackupAndRepairScannedFiles();
                var controller = new TransferController(1);
                controller.Start();
                var watch = Stopwatch.StartNew();
                // Until the folder's files are protected (their sent frags settled, SentFragProcessor).
                while (ClientSourceFilesList.GetUnprotectedFileCount(vsn, winFolder, oc) > 0 && watch.Elapsed.TotalSeconds < 120)
                    Thread.Sleep(1000);
                controller.CancelAsync();
                controller.Stop();
                return !OutgoingDropBoxList.GetContents("*.Jacket*", oc).Any()
                    & new UpdateServerStorageMachinesTask(oc).Run() & new UpdateServerSourceFilesTask(oc).Run();
            }

            /// <summary>
            /// The bookkeeping's reconcile pass, with a source file on the control server that this
            /// machine's Backup database does not hold; the guids the server holds after it.
            /// </summary>
            public Guid[] ReconcileWithAStrayFile(out Guid stray)
            {
                var credentials = new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword);
                stray = Guid.NewGuid();
                using (var proxy = new BackupProxyWrapper(credentials))
                    proxy.UpdateSourceFiles(new List<ServerSourceFile2> { new ServerSourceFile2 { StorageName = stray, SourceName = @"C:\gone.txt",
                        DriveVSN = LifeboatDrive.GetVolumeSerialNumber(@"c:\"), SizeBytes = 5000, FileStateID = 1, ProcessStateID = 3, FileStateModifiedDate = DateTime.Now } });
                Assert.True(new ReconcileServerSourceFilesTask(oc).Run());
                using (var proxy = new MaintenanceProxyWrapper(credentials))
                    return proxy.GetSourceFileGuids(Guid.Empty);
            }

            /// <summary>The service stops for a restore (RestoreListenerThread.SetServicesInRestoreMode): its transport closes.</summary>
            public void StopService()
            {
                P2PTransportProxy.Instance.Close();
            }

            /// <summary>
            /// Restores the machine of the registration as the client's restore wizard does, in the
            /// client's own domain; where the files were restored to, once the rebuild completed.
            /// </summary>
            public string Restore(string controlServerName, Guid storageName, string password, byte[][] cryptoData, int seconds)
            {
                TestLog.Ensure();
                Registration.SaveRegistrationData(controlServerName, storageName, password, cryptoData);
                var done = new ManualResetEvent(false);
                RestoreEngine.Instance.OnRebuildComplete += (s, e) => done.Set();
                RestoreEngine.Instance.CreateRestore(CurrentConfig.Instance.MachineStorageName);
                RestoreEngine.Instance.Run();
                try
                {
                    return done.WaitOne(seconds * 1000) ? RestoreEngine.Instance.RestoredToLocations.Single() : null;
                }
                finally
                {
                    RestoreEngine.Instance.Stop(true);
                }
            }
        }

        static Peer StartPeer(string name, string dir, string p2pHost)
        {
            string config = Path.Combine(dir, name + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"P2PServerHost\" value=\"" + p2pHost + "\"/></appSettings></configuration>");
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            return (Peer)AppDomain.CreateDomain("peer-" + name, null, setup).CreateInstanceAndUnwrap(typeof(Peer).Assembly.FullName, typeof(Peer).FullName);
        }

        [Fact]
        public void ABackedUpFileDeletedHereIsRestoredFromTheMachineStoringItsFrags()
        {
            TestLog.Ensure();
            string dir = Path.Combine(TestLog.LogPath, "restore");
            Directory.CreateDirectory(dir);
            var settings = ControlServerTests.AliceSettings(Path.Combine(dir, "state.xml"));
            StandInControlServer server = StandInControlServer.Start(settings);
            string folder = "/tmp/restoreset-" + Guid.NewGuid().ToString("N");
            P2PStandIns servers = null;
            string restoredTo = null;
            try
            {
                RegisterMachineResult2 a, b;
                ProxyHelper.ControlServerName = settings.ControlServerName;
                using (var proxy = new ProfileProxyWrapper(new Credentials("alice", "secret")))
                {
                    a = proxy.RegisterMachine("alice", "secret", "a", false);
                    b = proxy.RegisterMachine("alice", "secret", "b", false);
                }
                ProxyHelper.ControlServerName = null;
                File.WriteAllLines(Path.Combine(dir, "passwords"), new[] { a, b }.Select(m =>
                    m.MachineStorageName + "=" + SRSConverter.GetSRSPassword(m.MachinePassword, m.MachineStorageName.ToString())));
                servers = new P2PStandIns(Path.Combine(dir, "passwords"));

                Directory.CreateDirectory(folder);
                byte[] content = new byte[3000000];
                new Random(13).NextBytes(content);
                File.WriteAllBytes(folder + "/letter.bin", content);

                Peer source = StartPeer("a", dir, servers.Host), storage = StartPeer("b", dir, servers.Host);
                storage.Install(b.ControlServerName, b.MachineStorageName, b.MachinePassword, b.CryptoData);
                source.Install(a.ControlServerName, a.MachineStorageName, a.MachinePassword, a.CryptoData);
                storage.Heartbeat();
                storage.Listen();
                source.Heartbeat();
                Assert.True(source.BackUp("C:" + folder.Replace('/', '\\')));
                // The stray file goes; the backed-up letter stays.
                Guid stray;
                Guid[] held = source.ReconcileWithAStrayFile(out stray);
                Assert.DoesNotContain(stray, held);
                Assert.Single(held);
                // A file added empty, after the reconcile: skipped, it is no stored file to restore.
                File.WriteAllText(folder + "/empty.txt", "");
                Assert.True(source.BackUp("C:" + folder.Replace('/', '\\')));
                File.Delete(folder + "/letter.bin");

                source.StopService();
                string location = StartPeer("a-client", dir, servers.Host).Restore(a.ControlServerName, a.MachineStorageName, a.MachinePassword, a.CryptoData, 600);
                Assert.StartsWith(@"C:\Lifeboat Restore\", location);
                // The source's path under the restore folder, its drive as a folder (Utils.GetRestoreToPath).
                restoredTo = location.Substring(2).Replace('\\', '/') + "/C Drive" + folder;
                Assert.Equal(content, File.ReadAllBytes(restoredTo + "/letter.bin"));
            }
            finally
            {
                if (servers != null)
                    servers.Dispose();
                server.Dispose();
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                if (restoredTo != null && Directory.Exists(restoredTo))
                    Directory.Delete(restoredTo, true);
            }
        }

        static T InDomain<T>(string name)
        {
            AppDomain domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        [Fact]
        public void CorruptBackupDatabaseIsRebuiltFromTheSourceFilesTheControlServerHolds()
        {
            TestLog.Ensure();
            var settings = ControlServerTests.AliceSettings(Path.Combine(TestLog.LogPath, "cs-state.xml"));
            StandInControlServer server = StandInControlServer.Start(settings);
            try
            {
                string file = Path.Combine(TestLog.LogPath, "backed-up.txt");
                File.WriteAllText(file, "a file backed up before the database broke");
                Machine machine = InDomain<Machine>("rebuild");
                machine.Register(settings.ControlServerName);

                Assert.Equal("BackupDatabase/True/C:" + file.Replace('/', '\\'), machine.BackUpCorruptAndRebuild(file));
            }
            finally
            {
                server.Dispose();
            }
        }

        [Fact]
        public void ClockIsCheckedAgainstTheTimeServiceOfTheSettingAndThisMachinesClockIsNotChanged()
        {
            TestLog.Ensure();
            int port = ControlServerTests.FreePort();
            string config = Path.Combine(TestLog.LogPath, "time.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"TimeServerHost\" value=\"127.0.0.1\"/>" +
                "<add key=\"TimeServerPort\" value=\"" + port + "\"/></appSettings></configuration>");
            string server = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/TimeServer/bin/Release/net48/TimeServer.exe"));
            using (Process stub = Process.Start(new ProcessStartInfo("mono", "\"" + server + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                AppDomain domain = null;
                try
                {
                    stub.StandardOutput.ReadLine();
                    domain = AppDomain.CreateDomain("clock", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
                    var clock = (Clock)domain.CreateInstanceAndUnwrap(typeof(Clock).Assembly.FullName, typeof(Clock).FullName);
                    DateTime before = DateTime.UtcNow;

                    Assert.Equal("True/False/False", clock.Check());
                    Assert.StartsWith("Served", stub.StandardOutput.ReadLine());
                    Assert.True(Math.Abs((DateTime.UtcNow - before).TotalMinutes) < 5);
                }
                finally
                {
                    stub.Kill();
                }
            }
        }
    }
}
