using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Shared;
using SOLROTIA.Stubs.ControlServer;
using Xunit;

namespace SOLROTIA.Tests
{
    public class ControlServerTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A stand-in control server's settings: a free port of this machine, the account alice:secret.</summary>
        internal static Settings AliceSettings(string stateFile)
        {
            var settings = new Settings { Address = "http://localhost:" + FreePort() + "/", StateFile = stateFile };
            settings.Accounts["alice"] = "secret";
            return settings;
        }

        /// <summary>
        /// Two machines of one account registered with the stand-in control server: this one
        /// through the setup step (saved, so CurrentConfig loads it), and it reaches the server
        /// through the engine's wrappers at the address of its registration.
        /// </summary>
        [Fact]
        public void RegisteredMachineHeartbeatsGetsItsAccountStatusAndTheOtherMachineAsStorageTarget()
        {
            TestLog.Ensure();
            var settings = AliceSettings(System.IO.Path.Combine(TestLog.LogPath, "account-state.xml"));
            StandInControlServer server = StandInControlServer.Start(settings);
            try
            {
                // In an AppDomain of its own, where CurrentConfig is first loaded from this registration.
                AppDomain domain = AppDomain.CreateDomain("machine", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                var machine = (Machine)domain.CreateInstanceAndUnwrap(typeof(Machine).Assembly.FullName, typeof(Machine).FullName);
                machine.Run(settings.ControlServerName, settings.FreeSpaceGB, settings.FreeTimeDays);

                // The account's free period, from its first machine's registration on, is over.
                server.Dispose();
                ControlServerState state = ControlServerState.Load(settings.StateFile);
                state.Accounts["alice"].StartDateUTC = DateTime.UtcNow.AddDays(-settings.FreeTimeDays - 1);
                state.Save();
                server = StandInControlServer.Start(settings);
                Assert.False(machine.CanBackUpNewFilesAfterExpiry());
            }
            finally
            {
                server.Dispose();
            }
        }

        public sealed class Machine : MarshalByRefObject
        {
            public void Run(string controlServerName, int freeSpaceGB, int freeTimeDays)
            {
                TestLog.Ensure();
                try
                {
                    RegisterMachineResult2 other;
                    ProxyHelper.ControlServerName = controlServerName;
                    using (var proxy = new ProfileProxyWrapper(new Credentials("alice", "secret")))
                    {
                        Assert.Equal(RegisterMachineStatus2.AuthenticationFailed, proxy.RegisterMachine("alice", "wrong", "other", false).MachineStatus);
                        other = proxy.RegisterMachine("alice", "secret", "other", false);
                    }
                    Assert.Equal(RegisterMachineStatus2.MachineRegistered, other.MachineStatus);
                    using (var proxy = new ProfileProxyWrapper(new Credentials(other.MachineStorageName.ToString(), other.MachinePassword)))
                    {
                        proxy.MachineHeartbeat(true, true, false);
                        Assert.True(proxy.Success);
                    }

                    Assert.Equal(RegisterMachineStatus2.MachineRegistered,
                        SOLROTIA.Stubs.Register.Program.RegisterMachine(controlServerName, "alice", "secret", "this"));
                    ProxyHelper.ControlServerName = null;
                    Assert.Equal(controlServerName, CurrentConfig.Instance.ControlServerName);

                    using (var proxy = new ProfileProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                    {
                        proxy.MachineHeartbeat(true, true, false);
                        Assert.True(proxy.Success);
                    }
                    // As MasterEngine takes it at its start.
                    if (!SOLROTIA.Database.BackupDatabase.Exists())
                        SOLROTIA.Database.BackupDatabase.CreateDatabase();
                    AccountStatus2 status = AccountStatusCache.CachedStatus;
                    Assert.Equal((int)MachineStatusType.Active, status.MachineStatusTypeID);
                    Assert.Equal(freeSpaceGB + "/" + freeTimeDays, status.FreeSpace + "/" + status.FreeTime);
                    Assert.True(AccountStatusRuleEngine.GetFeatures(status, new OperationCanceller()).BackupNewFiles);

                    Assert.Equal(other.MachineStorageName, StorageTargetManager2.Instance.GetNextBestStorageTarget());
                    Assert.Single(StorageTargetManager2.Instance.Targets);
                }
                finally
                {
                    ProxyHelper.ControlServerName = null;
                }
            }

            /// <summary>The status fetched anew, and whether the engine's features then allow a backup of new files.</summary>
            public bool CanBackUpNewFilesAfterExpiry()
            {
                AccountStatusCache.ForceStatusUpdate();
                Assert.Equal((int)MachineStatusType.Expired, AccountStatusCache.CachedStatus.MachineStatusTypeID);
                EngineState.Instance.CurrentFeatureStatus = AccountStatusRuleEngine.GetFeatures(AccountStatusCache.CachedStatus, new OperationCanceller());
                return EngineState.Instance.CurrentFeatureStatus.BackupNewFiles;
            }
        }
    }
}
