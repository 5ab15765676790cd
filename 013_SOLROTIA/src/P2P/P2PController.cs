/*
 * Keeps the process-wide P2P state and the checks made against it. Init resolves the three server
 * endpoints and stores the credentials. Register opens the shared SRConnection, which is also
 * handed to RemotePeer. DoNatDetection records this host's NAT type. All three must run before
 * CheckToAcceptPeer, which reads both the connection and the NAT result. CheckToAcceptPeer judges
 * an incoming offer on the incoming-connection limit, the accepted message types and the NAT pair,
 * and decides whether relay is forced. P2PUtils supplies DNS lookup, transport choice, challenge
 * hashing, hex dumps and per-CPU counters.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Linq;

using SOLROTIA.Logging;
using SOLROTIA.NatDetection.Client;
using SOLROTIA.P2P.SRProtocol;
using SOLROTIA.UDT;

namespace SOLROTIA.P2P
{

    public static class P2PController
    {
        #region store info

        //self
        private static NDClient ndClient;
        /// <summary>
        /// Replaced on every Register. The same instance is stored in RemotePeer.srConnection, so
        /// offers and answers for all peers go over it.
        /// </summary>
        public static SRConnection srConnection;

        public static IPEndPoint NDServerEP { get; private set; }
        public static IPEndPoint SRSServerEP { get; private set; }
        public static IPEndPoint RelayServerEP { get; private set; }


        public static Guid UserName { get; private set; }
        public static string Password { get; private set; }

        /// <summary>
        /// Starts empty after Init, so every offer that lists any message type is refused with
        /// MsgTypesNotAccepted until callers add the types they handle.
        /// </summary>
        public static List<P2PMessageType> AcceptedMessages { get; set; }

        public static bool IsRestore { get; private set; }
        public static NatType MyNatType { get; private set; }

        /// <summary>
        /// Copied from the NAT detection result; it stays false until DoNatDetection has run.
        /// </summary>
        public static bool NeedToSendFirst { get; private set; }

        public static bool IsRegistered { get; set; }

        #endregion

        /// <summary>
        /// Each endpoint is resolved through DNS to its first IPv4 address, so an endpoint is null
        /// if its host has none. Calling Init again discards the accepted message list and marks
        /// the client unregistered.
        /// </summary>
        public static void Init(string userName, string password)
        {
            NDServerEP = P2PUtils.GetIPEPFromServerNameAndPort(Globals.ServerHost(Globals.STUNAddress), Globals.NDServerPort);
            SRSServerEP = P2PUtils.GetIPEPFromServerNameAndPort(Globals.ServerHost(Globals.SRSAddress), Globals.SRSPort);
            RelayServerEP = P2PUtils.GetIPEPFromServerNameAndPort(Globals.ServerHost(Globals.TURNAddress), Globals.RelayServerPort);

            AcceptedMessages = new List<P2PMessageType>();

            // The Guid constructor throws FormatException when userName is not a GUID string, and
            // it does so before Password is stored.
            UserName = new Guid(userName);
            Password = password;
            IsRegistered = false;
        }


        /// <summary>
        /// Any earlier connection is closed first, so only one SRConnection from this class is live
        /// at a time.
        /// </summary>
        public static void Register(bool isRestore)
        {
            if (srConnection != null)
                srConnection.CloseConnection();

            srConnection = new SRConnection();
            // Blocks until the server answers or BaseConnection's 30 second wait ends. On timeout
            // RegResult is still Pending, so IsRegistered becomes false.
            srConnection.Register(SRSServerEP, UserName, Password, isRestore);
            RemotePeer.srConnection = srConnection;
            IsRegistered = (srConnection.RegResult == RegisterResult.Success);
            LANVADEXLogger.Debug(LogKey.P2P, "SRS user " + UserName + " register result " + srConnection.RegResult);
        }


        /// <summary>
        /// Must run before any offer is checked. NeedToForceRelay indexes the relay matrix with
        /// this client's firewall type, and ndClient is only created here.
        /// </summary>
        public static void DoNatDetection()
        {
            ndClient = new NDClient();
            ndClient.DoNetDetection(NDServerEP);
            LANVADEXLogger.Debug(LogKey.P2P, "nat type " + ndClient);
            MyNatType = ndClient.FirewallType;
            NeedToSendFirst = ndClient.NeedToSendFirst;
        }

        /// <summary>
        /// Requires a prior Register, because srConnection is dereferenced without a check.
        /// Clearing IsRegistered makes RemotePeer.ConnectToPeer refuse new outgoing connections
        /// with SRServerConnectionBroken.
        /// </summary>
        public static void Close()
        {
            LANVADEXLogger.Debug(LogKey.P2P, "P2PController::Close");
            IsRegistered = false;
            srConnection.CloseConnection();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. bForceRelay is assigned first,
        /// so it holds the offer's own relay flag even on an early rejection. Example: take a
        /// non-forced offer whose relay mode is the enum's default, from a peer whose NAT pairs
        /// badly with ours. It returns IAmRelayOnly, unless IsRestore is set and this host is
        /// Direct_Internet; in that case relay is forced and the connection is accepted.
        /// </summary>
        public static P2PConnectionResult CheckToAcceptPeer(OfferPacket pkt, out bool bForceRelay)
        {
            bForceRelay = pkt.ForceRelay == RelayMode.RM_Relay_Forced;
            // Logging-request offers skip the incoming-connection limit. Backup transfers ask the
            // connection about their own limit.
            if (!pkt.MessageTypesToSend.Contains(P2PMessageType.P2PLoggingRequest) &&
                TooManyIncomingConnection(pkt.MessageTypesToSend.Contains(P2PMessageType.BackupTransfer)))
            {
                return P2PConnectionResult.TooManyIncomingConnection;
            }

            // Every offered type must be in AcceptedMessages; an offer with no types passes this
            // check.
            if (!AcceptAllMessages(pkt.MessageTypesToSend))
                return P2PConnectionResult.MsgTypesNotAccepted;


            // The NAT matrix is only consulted when the peer did not already demand relay.
            if (!bForceRelay && NeedToForceRelay(pkt.MyNatType))
            {
                bForceRelay = true;
                if (pkt.ForceRelay == default(RelayMode))
                {
                    if (!(IsRestore && MyNatType == NatType.Direct_Internet))
                        return P2PConnectionResult.IAmRelayOnly;
                }
            }

            // Bandwidth tests need the direct UDT transport, and RemotePeer refuses to start one
            // over relay. A relayed connection carrying them is therefore refused.
            if (bForceRelay && pkt.MessageTypesToSend.Contains(P2PMessageType.BWTestingPacket))
            {
                return P2PConnectionResult.IAmRelayOnly;
            }

            return P2PConnectionResult.ConnectionSucceeded;
        }


        private static bool TooManyIncomingConnection(bool isBackupTransfer)
        {
            return srConnection.TooManyIncomingConnections(isBackupTransfer);
        }

        /// <summary>
        /// True unless the matrix cell for our firewall type and the peer's NAT type is IS_GOOD.
        /// Both enum values are used directly as array indices.
        /// </summary>
        private static bool NeedToForceRelay(NatType natType)
        {
            return (NatTypesMatrix.RelayOrNot[(int)ndClient.FirewallType, (int)natType] != NatTypesMatrix.IS_GOOD);
        }

        /// <summary>
        /// Searches the list for each offered type and returns false at the first type that is not
        /// accepted.
        /// </summary>
        private static bool AcceptAllMessages(P2PMessageType[] offerMsgs)
        {
            foreach (P2PMessageType type in offerMsgs)
                if (!AcceptedMessages.Contains(type))
                    return false;
            return true;
        }

        /// <summary>
        /// sendOrRecv is true for a sent message, and only sends carry a time. Totals are updated
        /// for every message, then exactly one category: backup transfer, the restore family, or
        /// misc for all other types.
        /// </summary>
        public static void RecordSendAndRecvMsgResult(P2PMessageType type, bool sendOrRecv, int bytes, int sendTimeInMS)
        {
            if (sendOrRecv)
                P2PStats.TotalMessagesSent(bytes, sendTimeInMS);
            else
                P2PStats.TotalMessagesRecved(bytes);

            switch (type)
            {
                case P2PMessageType.BackupTransfer:
                    if (sendOrRecv)
                        P2PStats.TransferMessagesSent(bytes);
                    else
                        P2PStats.TransferMessagesRecved(bytes);
                    break;


                case P2PMessageType.RestoreTransfer:
                case P2PMessageType.RestoreAllRequest:
                case P2PMessageType.RestoreTheseRequest:
                case P2PMessageType.RestoreAllExceptRequest:
                case P2PMessageType.CancelRestoreRequest:
                case P2PMessageType.RestoreTransferComplete:
                case P2PMessageType.ServerRestoreRequest:
                case P2PMessageType.StoredFrags:
                    if (sendOrRecv)
                        P2PStats.RestoreMessagesSent(bytes);
                    else
                        P2PStats.RestoreMessagesRecved(bytes);
                    break;

                default:
                    if (sendOrRecv)
                        P2PStats.MiscMessagesSent(bytes);
                    else
                        P2PStats.MiscMessagesRecved(bytes);
                    break;
            }
        }
    }


    public static class P2PUtils
    {

        /// <summary>
        /// Dns.GetHostEntry throws when the name cannot be resolved. A name that resolves only to
        /// IPv6 addresses yields null.
        /// </summary>
        public static IPEndPoint GetIPEPFromServerNameAndPort(string server, int port)
        {
            IPHostEntry addressList = Dns.GetHostEntry(server);
            IPEndPoint ep = null;
            foreach (IPAddress address in addressList.AddressList)
            {
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ep = new IPEndPoint(address, port);
                    break;
                }
            }

            return ep;
        }

        /// <summary>
        /// Relay mode gets a RelayConnection through the relay server, otherwise a direct
        /// UDTSession. Both report back through the handler given to SetMessageHandler.
        /// </summary>
        public static IP2PTransport CreateP2PTransport(bool bRelay, P2PLogger logger)
        {
            if (!bRelay)
            {
                return new UDTSession(logger);
            }
            else
            {
                return new RelayConnection(logger);
            }
        }


        /// <summary>
        /// Hashes the ASCII password bytes followed by the challenge bytes with SHA-256, giving 32
        /// bytes. The ASCII encoder turns non-ASCII password characters into '?', so the reply
        /// depends on that encoding.
        /// </summary>
        public static byte[] ComputeHash(byte[] challenge, string pw)
        {
            SHA256 sha256Hash = SHA256.Create();

            byte[] pwBytes = System.Text.Encoding.ASCII.GetBytes(pw);
            byte[] combinedBytes = new byte[challenge.Length + pwBytes.Length];

            Buffer.BlockCopy(pwBytes, 0, combinedBytes, 0, pwBytes.Length);
            Buffer.BlockCopy(challenge, 0, combinedBytes, pwBytes.Length, challenge.Length);

            return sha256Hash.ComputeHash(combinedBytes);
        }


        /// <summary>
        /// Builds a hex dump of size bytes from start. It prints a header of column numbers 0 to
        /// 15, then rows of 16 hex bytes followed by their characters, with bytes outside 32..125
        /// shown as '.'. The caller must keep start + size within the array.
        /// </summary>
        public static string PrintBinary(byte[] array, int start, int size)
        {
            string line;
            string res = "    ";

            line = "";
            for (int i = 0; i < 16; i++)
            {
                line = string.Format(" {0, 3:d}", i);
                res += line;
            }
            res += Environment.NewLine;

            // Runs size / 16 + 1 rows. Example: size 20 gives row 0 with 16 bytes and row 1 with
            // 4. Size 32 gives a third row with no bytes, which prints only padding.
            for (int row = 0; row <= (size / 16); row++)
            {
                line = string.Format("0x {0, 1:X}", row);

                int currRowSize = 16;
                if (row == (size / 16))
                {
                    currRowSize = size - (16 * row);
                }

                for (int col = 0; col < currRowSize; col++)
                {
                    line += string.Format(" {0, 3:X}", array[row * 16 + col + start]);
                }

                // Pads a short last row with four spaces per missing byte, so the character column
                // lines up with full rows.
                for (int col = currRowSize; col < 16; col++)
                {
                    line += "    ";
                }

                line += "    ";
                for (int col = 0; col < currRowSize; col++)
                {
                    char ch = '.';
                    if (array[row * 16 + col + start] >= 32 && array[row * 16 + col + start] <= 125)
                    {
                        ch = (char)array[row * 16 + col + start];
                    }
                    line += string.Format(" {0}", ch);
                }

                res += line + "\n";
            }

            return res;
        }

        /// <summary>
        /// True only for arrays of equal length and identical content; a null argument throws.
        /// </summary>
        public static bool SafeEquals(byte[] strA, byte[] strB)
        {
            int length = strA.Length;
            if (length != strB.Length)
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                if (strA[i] != strB[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates one '% Processor Time' counter per logical processor, with instance names 0, 1
        /// and so on; the _Total instance is not included.
        /// </summary>
        public static List<System.Diagnostics.PerformanceCounter> GetCPUCounters()
        {
            List<System.Diagnostics.PerformanceCounter> res = new List<System.Diagnostics.PerformanceCounter>();
            int total = System.Environment.ProcessorCount;
            for (int i = 0; i < total; i++)
            {
                System.Diagnostics.PerformanceCounter pc = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", i.ToString());
                res.Add(pc);
            }
            return res;
        }
    }
}
