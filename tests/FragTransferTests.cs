using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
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
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database;
using SOLROTIA.Engine;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IncludeExclude.DataFile;
using SOLROTIA.Listener;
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

            /// <summary>This domain's registration: saved, then loaded once by CurrentConfig.</summary>
            public void Install(string controlServerName, Guid storageName, string password, byte[][] cryptoData)
            {
                TestLog.Ensure();
                Registration.SaveRegistrationData(controlServerName, storageName, password, cryptoData);
                Assert.Equal(storageName, CurrentConfig.Instance.MachineStorageName);
                if (!BackupDatabase.Exists())
                    BackupDatabase.CreateDatabase();
                if (!FragsDatabase.Exists())
                    FragsDatabase.CreateDatabase();
                DatabaseUpdater.UpdateDatabases();
                LocalMachine.LifeboatDriveLoop(new DriveTableUpdater(false));
                Assert.Empty(DirVerification.VerifyBackupStructureAndDrives(storageName));
                DirVerification.VerifyDropBoxes(ErasureCodeCounts.MaxFragsPossible, storageName);
                EngineState.Instance.CurrentFeatureStatus = new ClientFeatureStatus(true, true, true);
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

            /// <summary>Runs the transfer worker until the drop boxes are empty; what is left in them.</summary>
            public int Transfer(int seconds)
            {
                var controller = new TransferController(1);
                controller.Start();
                var watch = Stopwatch.StartNew();
                while (OutgoingDropBoxList.GetContents("*.Jacket*", oc).Any() && watch.Elapsed.TotalSeconds < seconds)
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

            /// <summary>The source's frags in this machine's repository that match its dictionary.</summary>
            public int StoredFrom(Guid source)
            {
                return new StoredFragRetriever(source, CurrentConfig.Instance.MachineStorageName, oc).GetValidatedFrags().Count();
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Machine Start(string name, string dir)
        {
            string config = Path.Combine(dir, name + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"P2PServerHost\" value=\"127.0.0.1\"/></appSettings></configuration>");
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
            var settings = new Settings { Address = "http://localhost:" + FreePort() + "/", StateFile = Path.Combine(dir, "state.xml") };
            settings.Accounts["alice"] = "secret";
            List<ServiceHost> hosts = SOLROTIA.Stubs.ControlServer.Program.Start(settings);
            string folder = "/tmp/backupset-" + Guid.NewGuid().ToString("N");
            Process stub = null;
            RegisterMachineResult2 a = new RegisterMachineResult2(), b = new RegisterMachineResult2();
            try
            {
                ProxyHelper.ControlServerName = settings.ControlServerName;
                using (var proxy = new ProfileProxyWrapper(new Credentials("alice", "secret")))
                {
                    a = proxy.RegisterMachine("alice", "secret", "a", false);
                    b = proxy.RegisterMachine("alice", "secret", "b", false);
                }
                ProxyHelper.ControlServerName = null;
                File.WriteAllLines(Path.Combine(dir, "passwords"), new[] { a, b }.Select(m =>
                    m.MachineStorageName + "=" + SRSConverter.GetSRSPassword(m.MachinePassword, m.MachineStorageName.ToString())));
                string servers = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/P2PServers/bin/Release/net48/P2PServers.exe"));
                stub = Process.Start(new ProcessStartInfo("mono", "\"" + servers + "\" 127.0.0.1 \"" + Path.Combine(dir, "passwords") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                stub.StandardOutput.ReadLine();

                Directory.CreateDirectory(folder);
                var random = new Random(16);
                for (int i = 0; i < 3; i++)
                {
                    byte[] content = new byte[1000000];
                    random.NextBytes(content);
                    File.WriteAllBytes(folder + "/file" + i + ".bin", content);
                }

                Machine source = Start("a", dir);
                source.Install(a.ControlServerName, a.MachineStorageName, a.MachinePassword, a.CryptoData);
                Machine storage = Start("b", dir);
                storage.Install(b.ControlServerName, b.MachineStorageName, b.MachinePassword, b.CryptoData);
                string winFolder = "C:" + folder.Replace('/', '\\');
                int frags = source.Pack(winFolder);
                Assert.True(frags > 0);

                Assert.True(storage.Heartbeat());
                storage.Listen();
                Assert.True(source.Heartbeat());
                Assert.Equal(0, source.Transfer(120));
                Assert.Equal(frags, storage.StoredFrom(a.MachineStorageName));
                Assert.True(source.Bookkeeping());

                ControlServerState state = ControlServerState.Load(settings.StateFile);
                Assert.Contains(a.MachineStorageName, state.Machines[b.MachineStorageName].SourceMachines);
                Assert.Contains(b.MachineStorageName, state.Machines[a.MachineStorageName].StorageMachines);
                var reported = state.Machines[a.MachineStorageName].SourceFiles.Where(f => f.SourceName.StartsWith(winFolder)).ToList();
                Assert.Equal(3, reported.Count);
                Assert.All(reported, f => Assert.Equal((byte)ProcessState.ProcessComplete, f.ProcessStateID));
            }
            finally
            {
                if (stub != null)
                    stub.Kill();
                hosts.ForEach(h => h.Close());
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                foreach (RegisterMachineResult2 machine in new[] { a, b }.Where(m => m.MachineStorageName != Guid.Empty && Directory.Exists("/LifeboatStorage/" + m.MachineStorageName)))
                    Directory.Delete("/LifeboatStorage/" + machine.MachineStorageName, true);
            }
        }
    }
}
