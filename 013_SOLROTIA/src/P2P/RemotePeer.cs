/*
 * Represents one connection to a remote peer, set up either outward by ConnectToPeer or inward by
 * OnOffer. An outgoing peer finds its outside address and socket, sends an offer through the
 * shared SRConnection, and waits up to 7 seconds on connectionReady. That event is set by OnAnswer
 * on refusal, or by OnConnectionDone. Both directions end in DoConnectToPeer, which builds a
 * direct or relay transport, hands it the socket and registers this object for its callbacks.
 * Messages are sent one at a time, each waiting for an ack with the same sequence number, and
 * received packets are parsed back into the handlers here.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using SOLROTIA.Logging;
using SOLROTIA.P2P.SRProtocol;
using SOLROTIA.NatDetection.Client;
using SOLROTIA.UDT;
using SOLROTIA.UDT.utils;
using System.Security.Cryptography;
using SOLROTIA.Config;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace SOLROTIA.P2P
{
    public class RemotePeer : IP2PTransportResponse, ITranportPacketHandler, IUnexpectedPacket
    {
        const int TraceLogFilter = P2PLogger.RemotePeerLog;

        static Random randomGen = new Random();

        /// <summary>
        /// Signalled once the connection attempt is settled by a refusal, a transport result or
        /// Close; ConnectToPeer blocks on it.
        /// </summary>
        ManualResetEvent connectionReady = new ManualResetEvent(false);
        /// <summary>
        /// Manual-reset: SendMessage resets it before each send and OnAckPacket sets it, so only an
        /// ack arriving after the reset ends the wait.
        /// </summary>
        ManualResetEvent AckRecved = new ManualResetEvent(false);

        IPEndPoint outsideAddress = new IPEndPoint(0L, 0);
        Guid peerID;
        Socket udpSocket;
        IP2PTransport transport;
        P2PConnectionResult connectionResult;

        /// <summary>
        /// Shared by all peers; P2PController.Register sets it.
        /// </summary>
        public static SRConnection srConnection;

        bool isIncoming;

        public bool IsIncoming
        {
            get { return isIncoming; }
            set { isIncoming = value; }
        }

        public Guid PeerID
        {
            get { return peerID; }
        }

        public P2PConnectionResult ConnectionResult
        {
            get { return connectionResult; }
        }

        public IPEndPoint InternetAddress { get; private set; }

        bool isBackupTransfer = false;
        public bool IsBackupTransfer
        {
            set { isBackupTransfer = value; }
            get { return isBackupTransfer; }
        }


        /// <summary>
        /// Stored unsigned but exposed as int, so values above int.MaxValue read back as negative.
        /// </summary>
        uint offerSeqNo = 0;

        public int OfferSeqNo
        {
            get { return (int)offerSeqNo; }
            set { offerSeqNo = (uint)value; }
        }

        /// <summary>
        /// One counter shared by messages, bandwidth-test packets and bandwidth-test requests. Each
        /// send pre-increments it, so the first number used is 1.
        /// </summary>
        int messageSeqNo = 0;
        /// <summary>
        /// Sequence number of the latest ack; SendMessage and SendBWTestPacket compare it with the
        /// number they sent.
        /// </summary>
        int lastAckSeqNo = 0;
        public int LastAckSeqNo
        {
            get { return lastAckSeqNo; }
        }
        bool closed = false;
        /// <summary>
        /// Set from the constructor for incoming peers and replaced by the answer's flag for
        /// outgoing ones; it chooses between relay and UDT transport.
        /// </summary>
        bool bForceRelay = false;

        bool bDoBWTest = false;
        int bwTestPacketRecved = 0;

        public int BWTestPacketRecvedCount
        {
            get { return bwTestPacketRecved; }
        }


        DateTime startTime;
        /// <summary>
        /// Random for outgoing connections and taken from the offer for incoming ones; it tags log
        /// lines.
        /// </summary>
        int connectionID = 0;
        public int ConnectionID
        {
            get { return connectionID; }
        }

        string _id = "unknown";
        P2PLogger logger = new P2PLogger();

        public string Identity
        {
            get { return _id; }
        }

        /// <summary>
        /// The result starts as ConnectionPending, and ConnectToPeer returns that if nothing
        /// settles the attempt within its wait.
        /// </summary>
        public RemotePeer(bool bForceRelay)
        {
            connectionResult = P2PConnectionResult.ConnectionPending;
            this.bForceRelay = bForceRelay;

            startTime = DateTime.Now;
            lastAckSeqNo = 0;
        }

        public string DebugString()
        {
            string res = " { " + IsBackupTransfer + " " + closed + " " +
                (DateTime.Now - startTime).TotalSeconds;
            res += ToString() + " } ";
            return res;
        }

        public override string ToString()
        {
            string res = " " + peerID.ToString() + " incoming: " + isIncoming + " bt " +
                isBackupTransfer;
            if (transport != null)
            {
                UDTSession us = transport as UDTSession;
                if (us != null)
                {
                    res += " udt thread " + us.bThreadRunning;
                }
            }

            res += " " + startTime.ToString();
            return res;
        }

        /// <summary>
        /// Blocks the caller for at most about 7 seconds after the offer is sent. It returns early
        /// with SRServerConnectionBroken when not registered or when the offer cannot be sent, and
        /// with StunGetIpAddressFailed when no outside address is found. Otherwise the result comes
        /// from OnAnswer or OnConnectionDone on another thread.
        /// </summary>
        public P2PConnectionResult ConnectToPeer(Guid targetPeer, bool noImcomingLimit /* for central logging */,
            RelayMode relayMode, params P2PMessageType[] types)
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::ConnectToPeer");

            // Derived from the offered types, the same test CheckToAcceptPeer applies on the
            // receiving side.
            IsBackupTransfer = types.Contains(P2PMessageType.BackupTransfer);
            peerID = targetPeer;

            // Offers go through the SR connection, so nothing is attempted while unregistered.
            if (!P2PController.IsRegistered)
            {
                return P2PConnectionResult.SRServerConnectionBroken;
            }

            // Even without NAT the peer needs this side's address in the offer, and the managed
            // transport needs the socket it was seen from (as in OnOffer).
            if (!AddressGetter.GetOutsideAddressAndSocket(P2PController.NDServerEP, out outsideAddress, out udpSocket))
            {
                logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::ConnectToPeer 2");
                return P2PConnectionResult.StunGetIpAddressFailed;
            }

            connectionID = randomGen.Next();
            logger.SetConnectionID(connectionID.ToString());

            // Label used in trace lines; OnOffer rebuilds it the same way.
            _id = PeerID.ToString() + "_" + ConnectionID + " " + IsIncoming + " " + isBackupTransfer;

            if (!srConnection.SendOffer(this, targetPeer,
                noImcomingLimit, relayMode, outsideAddress, types))
            {
                logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::ConnectToPeer 3");
                return P2PConnectionResult.SRServerConnectionBroken;
            }

            // On timeout the peer is removed from the outgoing list. connectionResult is then
            // returned, still ConnectionPending unless a callback already ran.
            bool bNotTimeout = connectionReady.WaitOne(7000); // wait 7 secs
            if (!bNotTimeout)
            {
                logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::ConnectToPeer 4");
                // we time out, need to make sure no reference to us anymore
                srConnection.RemoveFromOutgoingList(this);
            }

            return connectionResult;
        }

        /// <summary>
        /// Sends one whole message and waits up to 10 minutes for its ack. Sends on one peer must
        /// not overlap, since a single AckRecved event and lastAckSeqNo serve every send.
        /// sendTimeInMS is written only on success.
        /// </summary>
        public P2PSendMsgResult SendMessage(byte[] message, int length, ref int sendTimeInMS)
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::SendMessage", length);
            if (connectionResult != P2PConnectionResult.ConnectionSucceeded)
            {
                return P2PSendMsgResult.ConnectionBroken;
            }
            // The limit is 10 MiB, which is 10,485,760 bytes.
            if (length > 10 * 1024 * 1024)
            {
                logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::SendMessage message too big");
                return P2PSendMsgResult.MessageTooBig;
            }

            AckRecved.Reset();
            P2PSendMsgResult sendMsgResult = P2PSendMsgResult.Succeeded;


            MessagePacket msgPkt = new MessagePacket();
            msgPkt.DataBuffer = message;
            // The far side's OnMessagePacket acks with this same number, which is matched against
            // lastAckSeqNo below.
            msgPkt.SeqNo = ++messageSeqNo;
            msgPkt.EncodeDataBuffer();
            int missAck = 0;
            int lossPackets = 0;
            int startTimeMS = HiResTimer.MilliSeconds;
            transport.SendMsg(message, length);


            bool bNotTimeout = AckRecved.WaitOne(600000); // wait 10 minutes
            if (!bNotTimeout)
            {
                sendMsgResult = P2PSendMsgResult.Timeout;
            }
            else
            {
                // A wake-up whose ack number differs is reported as TransportSendMsgError. This
                // includes the wake from Close, which leaves the last ack number in place.
                if (msgPkt.SeqNo == lastAckSeqNo)
                {
                    totalMsgSent++;

                    transport.GetSendStats(ref missAck, ref lossPackets);

                    sendTimeInMS = HiResTimer.TimeElapseInMillSeconds(startTimeMS);
                    sendMsgResult = P2PSendMsgResult.Succeeded;
                }
                else
                {
                    sendMsgResult = P2PSendMsgResult.TransportSendMsgError;
                }
            }

            // Bandwidth is bits per millisecond, which equals kbit/s, and Math.Max keeps the
            // divisor at least 1. Example: 1,000,000 bytes in 800 ms logs 10,000 kbit/s.
            logger.EntryLog(TraceLogFilter, "RemotePeer::SendMessage to", Identity,
                ": result" , sendMsgResult ,
                ", size" , message.Length / 1024 , "kB, time" , HiResTimer.TimeElapseInMillSeconds(startTimeMS),
                "ms, bw" , message.Length * 8 / Math.Max(1, HiResTimer.TimeElapseInMillSeconds(startTimeMS)),
                "kbit/s, loss Packets" , lossPackets, ", miss acks" , missAck);

            return sendMsgResult;
        }

        int totalMsgSent = 0;

        // handle incoming
        public void OnAnswer(AnswerPacket pkt)
        {

            // A refusal settles ConnectToPeer at once with the peer's reason. On success the
            // answer decides relay, and port prediction is turned on when the answering peer's NAT
            // is one of the two listed types. This side never waits for the peer to send first.
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnAnswer", pkt);
            if (pkt.Result != P2PConnectionResult.ConnectionSucceeded)
            {
                connectionResult = pkt.Result;
                connectionReady.Set();
                return;
            }

            bForceRelay = pkt.ForceRelay;

            bool bPortPrediction =
                (pkt.MyNatType == NatType.Good_Symmetric_Nat || pkt.MyNatType == NatType.Good_EPIndFilter_EPDepMapping);

            DoConnectToPeer(pkt.MyAddress, false, bPortPrediction);
        }

        // handle incoming
        public void OnOffer(OfferPacket pkt)
        {
            // Handles an incoming offer that was already accepted. The answer is sent before the
            // transport starts, and it carries the offer's connection ID back. If the address
            // lookup fails, the answer reports StunGetIpAddressFailed.
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnOffer", pkt);

            peerID = pkt.FromUserId;
            isIncoming = true;
            IsBackupTransfer = pkt.MessageTypesToSend.Contains(P2PMessageType.BackupTransfer);
            connectionID = pkt.ConnectionID;
            logger.SetConnectionID(connectionID.ToString());
            
            _id = PeerID.ToString() + "_" + ConnectionID + " " + IsIncoming + " " + isBackupTransfer;

            P2PConnectionResult rc = P2PConnectionResult.ConnectionSucceeded;
            // Forced-relay connections skip the lookup, since the relay transport is given no
            // local socket.
            if (!bForceRelay && !AddressGetter.GetOutsideAddressAndSocket(P2PController.NDServerEP, out outsideAddress, out udpSocket))
            {
                logger.EntryLog(P2PLogFilter.FILTER_RemotePeer,"2 " + Identity);
                rc = P2PConnectionResult.StunGetIpAddressFailed;
            }

            srConnection.SendAnswer(pkt.SeqNo, pkt.FromUserId, rc, outsideAddress, bForceRelay, pkt.ConnectionID);

            bool bPortPrediction =
                (pkt.MyNatType == NatType.Good_Symmetric_Nat || pkt.MyNatType == NatType.Good_EPIndFilter_EPDepMapping);
            DoConnectToPeer(pkt.MyAddress, pkt.NeedToSendFirst, bPortPrediction);
        }

        /// <summary>
        /// After SetP2PPeerInfo the socket belongs to the transport, so the field is cleared and
        /// Close will not close it. The transport reports its outcome through OnConnectionDone;
        /// RelayConnection does so from inside Connect when registration fails.
        /// </summary>
        private void DoConnectToPeer(IPEndPoint peerAddress, bool bPeerNeedToSendFirst, bool bTryNextPorts)
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::DoConnectToPeer");

            transport = P2PUtils.CreateP2PTransport(bForceRelay, logger);
            transport.SetMessageHandler(this);

            if (bForceRelay)
            {
                transport.SetRelayPeerInfo(peerID);
            }
            else
            {
                transport.SetP2PPeerInfo(peerAddress,
                  udpSocket, bPeerNeedToSendFirst, bTryNextPorts);
                // we hand over the socket, we have no control over it, we can't close it
                udpSocket = null;
            }

            transport.Connect();
        }

        /// <summary>
        /// PacketParser decodes the raw transport bytes and calls back into the packet handlers of
        /// this class.
        /// </summary>
        public void OnTransportPacket(byte[] message)
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnMessage", 
                message.Length);

            PacketParser.ParseAndHandlePacket(message, message.Length, this);
        }

        public void OnShutdown()
        {
            // Transport shutdown, keepalive timeout and transport error all end the same way, in
            // Close.
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnShutdown");
            Close();
        }

        public void OnKeepaliveTimeout()
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnKeepaliveTimeout");
            Close();
        }

        public void OnError()
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnError");
            Close();
        }

        public void OnConnectionDone(bool connected)
        {
            // A failed attempt becomes RelayConnectionFailure or UDTConnectionFailure depending on
            // the transport kind, and then ConnectToPeer is woken.
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnConnectionDone", connected);

            if (connected)
            {
                connectionResult = P2PConnectionResult.ConnectionSucceeded;
            }
            else
            {
                if (bForceRelay)
                {
                    connectionResult = P2PConnectionResult.RelayConnectionFailure;
                }
                else
                {
                    connectionResult = P2PConnectionResult.UDTConnectionFailure;
                }
            }

            P2PStats.ConnectionSucceeded(connected); // just for stats

            connectionReady.Set();

            // if incomming and failed, we need to close
            // if not incomming we need to wait for the return from the connection handler
            if (isIncoming && !connected)
            {
                Close();
            }
        }

        public void Close()
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::Close");
            // Only the first call proceeds. Transport callbacks, the all-done packet and
            // OnConnectionDone can each call Close.
            if (closed)
            {
                return;
            }

            closed = true;

            logger.EntryLog(TraceLogFilter, 
                "RemotePeer::Close is called", System.Environment.StackTrace);
            if (!isIncoming)
            {
                logger.EntryLog(TraceLogFilter, "ZZZZ ", totalMsgSent, isBackupTransfer);
            }

            try
            {
                // Each event is set before it is closed, so a thread still blocked in
                // ConnectToPeer or SendMessage wakes. Exceptions from an already disposed event
                // are swallowed.
                connectionReady.Set();
                connectionReady.Close();
            }
            catch { } // it is ok, don't do anything
            try
            {
                AckRecved.Set();
                AckRecved.Close();
            }
            catch { }

            if (udpSocket != null)
            {
                udpSocket.Close();
                udpSocket = null;
            }

            if (transport != null)
            {
                transport.Close();
                transport = null;
            }

            // Outgoing peers are not removed here; ConnectToPeer removes them from the outgoing
            // list only on timeout.
            if (isIncoming)
                srConnection.RemoveFromIncomingList(this);
        }

        // packet handling
        public void OnMessagePacket(MessagePacket message)
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnMessagePacket", 
                message.DataBuffer.Length);

            // The payload is delivered before the ack is sent, so the sender's SendMessage returns
            // only after this side has dispatched it.
            ReceiveMessage(peerID.ToString(), message.DataBuffer);

            AckPacket ackPkt = new AckPacket();
            ackPkt.SeqNo = message.SeqNo;
            byte[] ackPktBuf = ackPkt.Encode();

            // The ack goes back over the same transport the message arrived on.
            transport.SendMsg(ackPktBuf, ackPktBuf.Length);
        }

        static int ReceiveMessage(string senderName, byte[] message)
        {
            // The message type is the byte at offset 128, and the stream is rewound so receivers
            // read the whole message. Any exception is logged and swallowed, and the return value
            // is always 1.
            try
            {
                using (MemoryStream inStream = new MemoryStream(message))
                {
                    // read the message type, then hand over the whole stream
                    inStream.Seek(128, SeekOrigin.Begin);
                    P2PMessageType messageType = (P2PMessageType)inStream.ReadByte();
                    inStream.Position = 0;
                    P2PTransportProxy.Instance.Events.InvokeRecvEvent(messageType, inStream);
                    P2PController.RecordSendAndRecvMsgResult(messageType, false, message.Length, 0);
                }
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.P2P,
                    String.Format("Invalid message type. SenderName : {0}, MessageLength: {1}", senderName,
                    message.Length), e, true);
            }
            return 1;
        }

        public void OnAckPacket(AckPacket ack)
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnAckPacket", ack.SeqNo);

            // There is no check against the outstanding number here; SendMessage and
            // SendBWTestPacket do the comparison.
            lastAckSeqNo = ack.SeqNo;

            AckRecved.Set();
        }

        public void OnAllDonePacket(AllDonePacket allDone)
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, "RemotePeer::OnAllDonePacket");

            Close();
        }

        public void OnBWTestRequest(BWTestRequest bwReq)
        {
            // The remote side's StartDownloadBWTesting and StopDownloadBWTesting requests arrive
            // here and start or stop the upload loop on this side.
            if (bwReq.StartOrStop)
                StartUploadBWTesting();
            else
                StopUploadBWTesting();
        }

        public void OnBWTestPacket(BWTestPacket bwPkt)
        {
            // Each packet is acked with its own number, and the sending side's SendBWTestPacket
            // sends its next packet only after that ack arrives.
            bwTestPacketRecved++;

            // we need to ack it
            AckPacket ackPkt = new AckPacket();
            ackPkt.SeqNo = bwPkt.SeqNo;
            byte[] ackPktBuf = ackPkt.Encode();

            transport.SendMsg(ackPktBuf, ackPktBuf.Length);
        }


        public void OnUnexpectedPacket()
        {
            logger.EntryLog(P2PLogFilter.FILTER_RemotePeer, Identity);
        }

        // BWTesting
        #region
        public void StartUploadBWTesting()
        {
            // bandwidth testing needs to be done over udt
            if (bForceRelay)
            {
                LANVADEXLogger.Error(LogKey.P2P, "This can't happen, relay for bwtesting", new Exception("bwtesting"));
                return;
            }
            // use a thread to send bwtest packets to the other side
            // use udt to determine requried bandwidth
            bDoBWTest = true;
            // The loop runs on its own thread, so the packet handler that received the request
            // returns at once.
            Thread t = new Thread(new ParameterizedThreadStart(BWTestThread));
            t.Start(this);
        }


        static void BWTestThread(object obj)
        {
            // Thread entry point; the peer arrives as the thread argument.
            RemotePeer rp = (RemotePeer)obj;
            rp.logger.DebugLog(TraceLogFilter, "BWTest thread start");
            rp.SendBWTestPacket();
            rp.logger.DebugLog(TraceLogFilter, "BWTest thread stop");
        }

        private void SendBWTestPacket()
        {
            // Keeps exactly one test packet in flight. A new one goes out only when lastAckSeqNo
            // has caught up with messageSeqNo; otherwise the loop sleeps 1 ms and checks again. It
            // stops when StopUploadBWTesting clears the flag, the peer closes, 10 minutes pass or
            // a send fails.
            DateTime dt = DateTime.Now;
            BWTestPacket bw = new BWTestPacket();
            while (bDoBWTest && !closed)
            {
                if ((DateTime.Now - dt).TotalMinutes > 10) // we just do 10 minutes max
                    return;
                // use this to do udt stress/speed testing
                if (lastAckSeqNo == messageSeqNo)
                {
                    bw.SeqNo = ++messageSeqNo;
                    byte[] pktBuf = bw.Encode();
                    bool rc = transport.SendMsg(pktBuf, pktBuf.Length);
                    if (!rc)
                    {
                        logger.DebugLog(TraceLogFilter, "bwtest sendmsg fails");
                        return;
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        public void StopUploadBWTesting()
        {
            // The loop sees the cleared flag on its next pass, so one packet may still go out
            // after this returns.
            bDoBWTest = false;
        }

        public void StartDownloadBWTesting()
        {
            // Asks the remote side to start sending test packets to this side, and those packets
            // are counted in bwTestPacketRecved. It uses the transport directly, so the peer must
            // already be connected.
            BWTestRequest bw = new BWTestRequest();
            bw.StartOrStop = true;
            bw.SeqNo = ++messageSeqNo;
            byte[] pktBuf = bw.Encode();
            transport.SendMsg(pktBuf, pktBuf.Length);
        }

        public void StopDownloadBWTesting()
        {
            BWTestRequest bw = new BWTestRequest();
            bw.StartOrStop = false;
            bw.SeqNo = ++messageSeqNo;
            byte[] pktBuf = bw.Encode();
            transport.SendMsg(pktBuf, pktBuf.Length);
        }
        #endregion
    }
}
