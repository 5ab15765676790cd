using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.BackupService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Maintenance.DatabaseRecovery;
using SOLROTIA.Maintenance.ScheduledTasks;
using SOLROTIA.Stubs.ControlServer;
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
            /// path the rebuilt database holds for the file.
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
                        ContentHash = "hash", ContentHashType = 1, IsCompressed = false, ErasureCount = 4, SourceCount = 8, SplitCount = 1 } });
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

        static T InDomain<T>(string name)
        {
            AppDomain domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        [Fact]
        public void CorruptBackupDatabaseIsRebuiltFromTheSourceFilesTheControlServerHolds()
        {
            TestLog.Ensure();
            var settings = new Settings { Address = "http://localhost:" + FreePort() + "/", StateFile = Path.Combine(TestLog.LogPath, "cs-state.xml") };
            settings.Accounts["alice"] = "secret";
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

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ClockIsCheckedAgainstTheTimeServiceOfTheSettingAndThisMachinesClockIsNotChanged()
        {
            TestLog.Ensure();
            int port = FreePort();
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
                    if (domain != null)
                        AppDomain.Unload(domain);
                    stub.Kill();
                }
            }
        }
    }
}
