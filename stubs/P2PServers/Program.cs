// Stand-in for the outside servers 013's managed transport talks to: the rendezvous (SR) server
// (TCP, 1317), the NAT-detection server (UDP, 1318) and the relay server (TCP, 1320). It speaks
// the frames of 013's SRProtocol and the packets of 017's NatDetection. Usage:
//   mono P2PServers.exe [host (default 127.0.0.1)] [passwords file: lines "<guid>=<SRS password>"]
// A machine registers (with the SR or the relay server) by answering the challenge with
// SHA-256(ASCII(password) || challenge), its password taken from the passwords file, which is read
// again for a machine not yet in it (stubs/Register adds machines to it); a machine not in it is
// refused (AuthFailed). On the relay, two registered machines that each asked for the other
// (RelayRequest) are paired, told so, and from then on each one's frames go to the other.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SOLROTIA.Stubs.P2PServers
{
    public static class Program
    {
        const short Register = 1, RegisterResponse = 2, RegisterRestore = 5, Offer = 6, Answer = 7, RelayRequest = 8;
        const short Success = 0, Challenging = 1, AuthFailed = 2;
        const byte PeerNotOnline = 12;

        static readonly Dictionary<Guid, Client> Registered = new Dictionary<Guid, Client>();
        static readonly Dictionary<Guid, string> Passwords = new Dictionary<Guid, string>();
        static string passwordsFile;
        /// <summary>Relay connections that asked for a peer not yet there.</summary>
        static readonly List<Client> Waiting = new List<Client>();

        public static void Main(string[] args)
        {
            IPAddress host = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            passwordsFile = args.Length > 1 ? args[1] : null;

            var nd = new UdpClient(new IPEndPoint(host, 1318));
            new Thread(() => NatDetection(nd)) { IsBackground = true }.Start();
            var sr = new TcpListener(host, 1317);
            sr.Start();
            var relay = new TcpListener(host, 1320);
            relay.Start();
            new Thread(() => Accept(relay, true)) { IsBackground = true }.Start();
            new Thread(KeepAlive) { IsBackground = true }.Start();
            Console.WriteLine("P2P stand-ins: SR tcp {0}:1317, NAT detection udp {0}:1318, relay tcp {0}:1320", host);
            Accept(sr, false);
        }

        static void Accept(TcpListener listener, bool relay)
        {
            while (true)
            {
                var client = new Client(listener.AcceptTcpClient(), relay);
                new Thread(client.Run) { IsBackground = true }.Start();
            }
        }

        /// <summary>The machine's SRS password, the passwords file read again when it is not known yet; null for a machine not in it.</summary>
        static string PasswordOf(Guid machine)
        {
            lock (Passwords)
            {
                if (!Passwords.ContainsKey(machine) && passwordsFile != null && File.Exists(passwordsFile))
                    foreach (string line in File.ReadAllLines(passwordsFile).Where(l => l.Contains("=")))
                        Passwords[new Guid(line.Substring(0, line.IndexOf('=')))] = line.Substring(line.IndexOf('=') + 1);
                string password;
                return Passwords.TryGetValue(machine, out password) ? password : null;
            }
        }

        /// <summary>
        /// Answers every test (101-103) with type 104, the same sequence number, the sender's
        /// address as seen here (mapped), and this server's address as source and change address.
        /// </summary>
        static void NatDetection(UdpClient udp)
        {
            var self = (IPEndPoint)udp.Client.LocalEndPoint;
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] req = udp.Receive(ref from);
                if (req.Length < 8 || BitConverter.ToInt32(req, 0) < 101 || BitConverter.ToInt32(req, 0) > 103)
                    continue;
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write(104);
                w.Write(BitConverter.ToInt32(req, 4));
                foreach (IPEndPoint ep in new[] { from, self, self })
                {
                    w.Write(ep.Address.GetAddressBytes());
                    w.Write(ep.Port);
                }
                udp.Send(ms.ToArray(), (int)ms.Length, from);
            }
        }

        /// <summary>
        /// The clients drop a connection that has been silent for 180 s, so every one gets a
        /// keepalive (a 4-byte frame) each minute.
        /// </summary>
        static void KeepAlive()
        {
            while (true)
            {
                Thread.Sleep(60000);
                Client[] clients;
                lock (Registered) clients = Registered.Values.ToArray();
                foreach (Client c in clients)
                    c.Send(BitConverter.GetBytes(4));
            }
        }

        class Client
        {
            readonly TcpClient tcp;
            readonly NetworkStream stream;
            readonly byte[] challenge = new byte[16];
            readonly bool relay;
            Guid id;
            /// <summary>On the relay: the machine asked for, and the connection paired with this one.</summary>
            Guid wanted;
            volatile Client peer;

            public Client(TcpClient tcp, bool relay)
            {
                this.tcp = tcp;
                this.relay = relay;
                stream = tcp.GetStream();
                new RNGCryptoServiceProvider().GetBytes(challenge);
            }

            public void Send(byte[] frame)
            {
                try
                {
                    lock (stream) stream.Write(frame, 0, frame.Length);
                }
                catch (Exception) { tcp.Close(); }
            }

            static byte[] Frame(short type, int seqNo, byte[] body)
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write(12 + body.Length);
                w.Write(type);
                w.Write((short)3);
                w.Write(seqNo);
                w.Write(body);
                return ms.ToArray();
            }

            bool ReadFully(byte[] buf, int offset, int count)
            {
                while (count > 0)
                {
                    int n = stream.Read(buf, offset, count);
                    if (n <= 0) return false;
                    offset += n;
                    count -= n;
                }
                return true;
            }

            public void Run()
            {
                try
                {
                    var len = new byte[4];
                    while (ReadFully(len, 0, 4))
                    {
                        int length = BitConverter.ToInt32(len, 0);
                        if (length <= 4) continue; // keepalive
                        var frame = new byte[length];
                        Array.Copy(len, frame, 4);
                        if (!ReadFully(frame, 4, length - 4)) break;
                        Handle(frame);
                    }
                }
                catch (Exception) { }
                lock (Registered)
                    if (id != Guid.Empty && Registered.ContainsKey(id) && Registered[id] == this)
                        Registered.Remove(id);
                lock (Waiting)
                    Waiting.Remove(this);
                tcp.Close();
                if (peer != null)
                    peer.tcp.Close();
            }

            static Guid GuidAt(byte[] frame, int offset)
            {
                var b = new byte[16];
                Array.Copy(frame, offset, b, 0, 16);
                return new Guid(b);
            }

            /// <summary>
            /// Pairs this relay connection with the first waiting one of the machine asked for that
            /// asked for this one, and tells both (a RelayRequest naming the peer, then the asker);
            /// else it waits.
            /// </summary>
            void Pair(Guid machine)
            {
                Client other;
                lock (Waiting)
                {
                    other = Waiting.FirstOrDefault(c => c.id == machine && c.wanted == id);
                    if (other == null)
                    {
                        wanted = machine;
                        Waiting.Add(this);
                        return;
                    }
                    Waiting.Remove(other);
                    other.peer = this;
                    peer = other;
                }
                Console.WriteLine("Relaying between {0} and {1}", id, machine);
                foreach (Client side in new[] { this, other })
                    side.Send(Frame(RelayRequest, 0, side.peer.id.ToByteArray().Concat(side.id.ToByteArray()).ToArray()));
            }

            void Handle(byte[] frame)
            {
                short type = BitConverter.ToInt16(frame, 4);
                int seqNo = BitConverter.ToInt32(frame, 8);
                if (peer != null)
                {
                    peer.Send(frame);
                }
                else if (type == Register || type == RegisterRestore)
                {
                    Guid user = GuidAt(frame, 12);
                    var response = new byte[32];
                    Array.Copy(frame, 28, response, 0, Math.Min(32, frame.Length - 28));
                    short result;
                    string password = PasswordOf(user);
                    if (password == null)
                    {
                        result = AuthFailed;
                        Console.WriteLine("Refused {0}: not in the passwords file", user);
                    }
                    else if (response.All(b => b == 0))
                        result = Challenging;
                    else
                    {
                        byte[] pw = Encoding.ASCII.GetBytes(password);
                        byte[] expected = SHA256.Create().ComputeHash(pw.Concat(challenge).ToArray());
                        result = expected.SequenceEqual(response) ? Success : AuthFailed;
                    }
                    if (result == Success)
                    {
                        id = user;
                        if (!relay)
                            lock (Registered) Registered[user] = this;
                    }
                    Send(Frame(RegisterResponse, seqNo, BitConverter.GetBytes(result).Concat(challenge).ToArray()));
                }
                else if (relay && type == RelayRequest && id != Guid.Empty)
                {
                    Pair(GuidAt(frame, 12));
                }
                else if (!relay && (type == Offer || type == Answer))
                {
                    // The frame goes on unchanged to the machine it names: an offer's ToUserId
                    // follows two bytes of flags, an answer's follows its FromUserId.
                    Guid to = GuidAt(frame, type == Offer ? 14 : 30);
                    Client target;
                    lock (Registered) Registered.TryGetValue(to, out target);
                    if (target != null)
                        target.Send(frame);
                    else if (type == Offer)
                    {
                        // Nobody to route to: the offering side gets a refusal as the answer.
                        var body = new MemoryStream();
                        var w = new BinaryWriter(body);
                        w.Write(PeerNotOnline);
                        w.Write(false);
                        w.Write(to.ToByteArray());
                        w.Write(GuidAt(frame, 30).ToByteArray());
                        w.Write((byte)0);
                        w.Write(new byte[4]);
                        w.Write(0);
                        w.Write(false);
                        w.Write(BitConverter.ToInt32(frame, 12 + 2 + 32 + 1 + 8 + 1));
                        Send(Frame(Answer, seqNo, body.ToArray()));
                    }
                }
            }
        }
    }
}
