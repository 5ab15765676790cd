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
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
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
            var settings = new Settings { Address = "http://localhost:" + FreePort() + "/" };
            settings.Accounts["alice"] = "secret";
            StandInControlServer server = StandInControlServer.Start(settings);
            try
            {
                // In an AppDomain of its own, where CurrentConfig is first loaded from this registration.
                AppDomain domain = AppDomain.CreateDomain("machine", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                var machine = (Machine)domain.CreateInstanceAndUnwrap(typeof(Machine).Assembly.FullName, typeof(Machine).FullName);
                machine.Run(settings.ControlServerName);
            }
            finally
            {
                server.Dispose();
            }
        }

        public sealed class Machine : MarshalByRefObject
        {
            public void Run(string controlServerName)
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
                    AccountStatusCache.ForceStatusUpdate();
                    Assert.Equal((int)MachineStatusType.Active, AccountStatusCache.CachedStatus.MachineStatusTypeID);
                    Assert.True(AccountStatusRuleEngine.GetFeatures(AccountStatusCache.CachedStatus, new OperationCanceller()).BackupNewFiles);

                    Assert.Equal(other.MachineStorageName, StorageTargetManager2.Instance.GetNextBestStorageTarget());
                    Assert.Single(StorageTargetManager2.Instance.Targets);
                }
                finally
                {
                    ProxyHelper.ControlServerName = null;
                }
            }
        }
    }
}
