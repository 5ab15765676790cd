using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Threading;
using SOLROTIA.Listener;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Shared;
using SOLROTIA.UDT;
using SOLROTIA.UDT.packets;
using Xunit;

namespace SOLROTIA.Tests
{
    /// <summary>
    /// Two machines on this machine, each in its own AppDomain (the transport is static) with its
    /// own identity in its own config file, through the stand-ins in stubs/P2PServers.
    /// </summary>
    public class P2PTests
    {
        /// <summary>One machine's engine side, living in its own AppDomain.</summary>
        public class Machine : MarshalByRefObject
        {
            RestoreTheseContents received;
            readonly ManualResetEvent arrived = new ManualResetEvent(false);

            public bool Register()
            {
                TestLog.Ensure();
                P2PTransportProxy.Instance.Register(false);
                return P2PTransportProxy.Instance.IsRegistered;
            }

            public void Listen()
            {
                P2PTransportProxy.Instance.Events.RecvRestoreThese += (s, e) => { received = (RestoreTheseContents)e.MessageContents; arrived.Set(); };
                new P2PEventHandler();
                P2PTransportProxy.Instance.SetAcceptedMessageTypes(P2PMessageType.RestoreTheseRequest);
            }

            public bool Send(Guid target, int restoreRequestID, RelayMode relayMode)
            {
                using (var conn = new P2PConnection(target, true, relayMode, new OperationCanceller(), P2PMessageType.RestoreTheseRequest))
                {
                    return conn.IsConnected && conn.SendMessage(new RestoreTheseContents(P2PTransportProxy.Instance.userName, P2PTransportProxy.Instance.userName, new ChunkDescriptionList(), restoreRequestID, relayMode == RelayMode.RelayOnly));
                }
            }

            public string Received(int seconds)
            {
                string what = arrived.WaitOne(seconds * 1000) ? received.SenderName + "/" + received.RestoreRequestID : null;
                arrived.Reset();
                return what;
            }
        }

        static Machine Start(Guid id, string dir, string p2pHost)
        {
            string config = Path.Combine(dir, id + ".config");
            File.WriteAllText(config, "<configuration><appSettings>" +
                "<add key=\"MachineStorageName\" value=\"" + id + "\"/><add key=\"MachineStoragePassword\" value=\"pw-" + id + "\"/>" +
                "<add key=\"P2PServerHost\" value=\"" + p2pHost + "\"/></appSettings></configuration>");
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("machine-" + id, null, setup);
            return (Machine)domain.CreateInstanceAndUnwrap(typeof(Machine).Assembly.FullName, typeof(Machine).FullName);
        }

        [Fact]
        public void RestoreRequestGoesFromOneMachineThroughTheRendezvousToTheOthersListenerDirectOrThroughTheRelay()
        {
            TestLog.Ensure();
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), unknown = Guid.NewGuid();
            string dir = Path.Combine(TestLog.LogPath, "p2p");
            Directory.CreateDirectory(dir);
            // Both machines must answer the register challenge with their SRS password.
            File.WriteAllLines(Path.Combine(dir, "passwords"), new[] {
                a + "=" + SRSConverter.GetSRSPassword("pw-" + a, a.ToString()),
                b + "=" + SRSConverter.GetSRSPassword("pw-" + b, b.ToString()) });
            using (var servers = new P2PStandIns(Path.Combine(dir, "passwords")))
            {
                Machine sender = Start(a, dir, servers.Host), receiver = Start(b, dir, servers.Host);
                Assert.True(receiver.Register());
                receiver.Listen();
                Assert.True(sender.Register());

                Assert.True(sender.Send(b, 4711, RelayMode.Allowed));
                Assert.Equal(a + "/4711", receiver.Received(30));
                // As a restoring machine asks a peer it could not reach directly (RestoreRequestHelper, relay only).
                Assert.True(sender.Send(b, 4712, RelayMode.RelayOnly));
                Assert.Equal(a + "/4712", receiver.Received(30));

                Assert.False(Start(unknown, dir, servers.Host).Register());
            }
        }

        class NoResponse : IP2PTransportResponse
        {
            public void OnTransportPacket(byte[] message) { }
            public void OnShutdown() { }
            public void OnKeepaliveTimeout() { }
            public void OnError() { }
            public void OnConnectionDone(bool bConnected) { }
        }

        /// <summary>A peer whose handshake gives a smaller packet size gets data packets of that size.</summary>
        [Fact]
        public void DataPacketsKeepToTheSmallerPacketSizeOfThePeersHandshake()
        {
            TestLog.Ensure();
            using (Socket local = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp), peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                local.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                peer.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                peer.ReceiveTimeout = 5000;
                var session = new UDTSession(new P2PLogger());
                session.SetMessageHandler(new NoResponse());
                session.SetP2PPeerInfo((IPEndPoint)peer.LocalEndPoint, local, false, false);
                try
                {
                    session.Connect();
                    byte[] buffer = new byte[2000];
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    peer.ReceiveFrom(buffer, ref from);
                    peer.SendTo(new HandshakePacket { maxPktSize = 400, MaxFlowWindowSize = 1 << 20, ConnType = HandShakeConnType.RespToInitalHS }.Encode(), from);
                    Assert.True(SpinWait.SpinUntil(() => session.Connected, 5000));
                    Assert.True(session.SendMsg(new byte[1000], 1000));
                    int size;
                    do size = peer.ReceiveFrom(buffer, ref from); while (buffer[0] != (byte)UDTPacketType.Data);
                    Assert.Equal(UDTPacket.UDTPacketHeaderSize + 8 + 400, size);
                }
                finally
                {
                    session.Close();
                }
            }
        }
    }

    /// <summary>
    /// stubs/P2PServers on a loopback address of the test's own, so that servers of other programs
    /// on the fixed ports of 127.0.0.1 take none of its machines; stopped when disposed.
    /// </summary>
    public sealed class P2PStandIns : IDisposable
    {
        public readonly string Host;
        private readonly Process process;

        public P2PStandIns(string passwordsFile)
        {
            var random = new Random();
            Host = "127.0." + random.Next(1, 255) + "." + random.Next(1, 255);
            string servers = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/P2PServers/bin/Release/net48/P2PServers.exe"));
            process = Process.Start(new ProcessStartInfo("mono", "\"" + servers + "\" " + Host + " \"" + passwordsFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("P2P stand-ins", process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
