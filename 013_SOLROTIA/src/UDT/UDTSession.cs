/*
 * Runs a UDT-style reliable session over a caller-supplied UDP socket on one worker thread.
 * SetMessageHandler must come first because it builds the LedBatCC congestion control, the Sender
 * and the Receiver. SetP2PPeerInfo comes next, then Connect, which starts the thread. The thread
 * polls the socket and hands datagrams from the peer's address to PacketHandler, which calls back
 * the On*Packet methods. While connecting it resends handshakes until a response handshake arrives
 * or the timeout passes. Once connected it runs keep-alive, retransmission and data sending.
 * Outcomes are reported through IP2PTransportResponse.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using SOLROTIA.UDT.packets;
using SOLROTIA.UDT.utils;
using SOLROTIA.P2P;
using SOLROTIA.Logging;
using SOLROTIA.UDT.congestionControl;
using SOLROTIA.NatDetection.Client;

namespace SOLROTIA.UDT
{
    public class UDTSession : IPacketHandler, IP2PTransport
    {
        private const int connectionPacketInterval = 250;
        /// <summary>
        /// 36 × 250 ms = 9000 ms. The worker compares this in whole seconds (elapsed &gt; 9), so
        /// connecting gives up only once 10 full seconds have passed.
        /// </summary>
        private const int connectionTimeout = connectionPacketInterval * 36;
        /// <summary>
        /// If nothing is received from the peer for 9000 ms, OnKeepaliveTimeout is raised.
        /// </summary>
        private const int keepAliveTimeout = connectionPacketInterval * 36;
        /// <summary>
        /// If nothing has been sent for 500 ms, a KeepAlivePacket is sent.
        /// </summary>
        private const int keepAliveInterval = connectionPacketInterval * 2;

        // debug log flags
        private const int logFlagUDT = 32;
        private const int logFlagUDTError = 64;

        public P2PLogger Logger { get; private set; }

        // the udp socket for packet sending/receiving
        private Socket udpSocket;

        // ep of the peer (and also an EP template for recvfrom to receive any packet)
        private IPEndPoint peerEP;
        private IP2PTransportResponse response;

        /// <summary>
        /// When true, the worker sleeps 1 s before its first poll.
        /// </summary>
        private bool bPeerSendFirst;
        /// <summary>
        /// When true, initial handshakes also go to the next nine ports until any packet has
        /// arrived.
        /// </summary>
        private bool bTryNextPorts;

        // flag
        public bool Connected { get; private set; }

        /// <summary>
        /// Checked at the top of each worker pass. Setting it ends the loop within one poll
        /// timeout.
        /// </summary>
        private bool closed;
        private bool connecting;

        public bool bThreadRunning;

        // data packet handling variables
        internal Sender sender;
        private Receiver receiver;

        // handshake packets
        SOLROTIA.UDT.packets.HandshakePacket handshake = new SOLROTIA.UDT.packets.HandshakePacket();

        // timestamps
        int lastHandshakeSent = -1000; // dont block the first packet in HiResTimer.TimeElapseInMillSeconds(..)
        /// <summary>
        /// HiResTimer values start near 0, so a negative value here also marks that nothing has
        /// been received yet, which SendHandShake tests.
        /// </summary>
        int lastRecvTS = -1000;
        /// <summary>
        /// Starts at construction time, so the first keep-alive waits 500 ms from then.
        /// </summary>
        int lastSentTS = HiResTimer.MilliSeconds;

        // prameters
        internal UDTParameters parameters = new UDTParameters();

        // Congestion Control module
        internal CCBase cc { get; private set; }

        /// <summary>
        /// Only stores the logger. Connect reads sender, so SetMessageHandler must run before it.
        /// </summary>
        public UDTSession(P2PLogger _logger)
        {
            Logger = _logger;
        }

        /// <summary>
        /// Each call builds a new congestion control, Sender and Receiver, discarding any previous
        /// send or receive state.
        /// </summary>
        public void SetMessageHandler(IP2PTransportResponse resp)
        {
            // select a cc 
            cc = new LedBatCC(this);

            sender = new Sender(this);
            receiver = new Receiver(this, resp);

            response = resp;
        }

        /// <summary>
        /// A shutdown packet goes out only if the handshake had completed. The socket is left open,
        /// and the worker notices closed on its next pass.
        /// </summary>
        public void Close()
        {
            if (closed)
                return;

            if (Connected)
                SendUDTPacket(new ShutdownPacket());

            closed = true;
        }

        #region Connection

        public void SetP2PPeerInfo(IPEndPoint peerEP, Socket udpSocket, bool bPeerNeedToSendFirst, bool bTryNextPorts)
        {
            this.udpSocket = udpSocket;
            this.peerEP = peerEP;
            this.bPeerSendFirst = bPeerNeedToSendFirst;
            this.bTryNextPorts = bTryNextPorts;
        }

        public void SetRelayPeerInfo(Guid peerName)
        {
        }

        /// <summary>
        /// Clearing closed lets a closed session be connected again. The handshake advertises the
        /// sender's initial sequence number, the MSS and the receive buffer size.
        /// </summary>
        public void Connect()
        {
            closed = false;
            connecting = true;
            handshake.InitalPktSeqNo = sender.InitialSeqNo;
            handshake.maxPktSize = parameters.MSS;
            handshake.MaxFlowWindowSize = parameters.recvBufferSize;
            handshake.ConnType = HandShakeConnType.InitialHS;

            new Thread(WorkerThread).Start();
        }

        /// <summary>
        /// Returns false until the handshake completes. Otherwise the result is whether the sender
        /// accepted the message into its buffer.
        /// </summary>
        public bool SendMsg(byte[] message, int length)
        {
            Logger.DebugLog(logFlagUDT, "UDTSession::SendMsg");
            if (!Connected)
                return false;

            cc.ResetSendStats();

            return sender.AddMsgToSendBuffer(message, length);
        }

        public void GetSendStats(ref int missAcks, ref int lossPackets)
        {
            missAcks = cc.NumMissAcks;
            lossPackets = cc.NumTimeoutResend;
        }

        /// <summary>
        /// The timestamp and lastSentTS are updated before encoding. A send that throws still
        /// counts as recent activity for the keep-alive check, and the exception is logged, not
        /// rethrown.
        /// </summary>
        internal void SendUDTPacket(UDTPacket packet)
        {
            lastSentTS = packet.TimeStamp = HiResTimer.MilliSeconds;

            byte[] ba;
            try
            {
                ba = packet.Encode();
                SocketSendTo(ba, peerEP);
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.DFC_SendUDPPacketFailed,
                    "exception in SendUDPPacket ", e);
            }

        }

        /// <summary>
        /// While connecting this is the time left until the next handshake is due. For example, a
        /// handshake sent at 1000 ms with the clock at 1100 ms gives 150. It turns negative when
        /// overdue, and the worker clamps it to 0. Once connected the sender's retransmit time is
        /// used instead.
        /// </summary>
        private int GetNextPollTimeout()
        {
            if (connecting)
                return (connectionPacketInterval - (HiResTimer.MilliSeconds - lastHandshakeSent));
            else
                return sender == null ? 0 : sender.NextRetransmitTimeInMillSec;
        }

        private void WorkerThread()
        {
            if (bPeerSendFirst)
                Thread.Sleep(1000); // try free the ports on the peer being the first sender

            bThreadRunning = true;

            // Reused as the output of ReceiveFrom to learn each datagram's source.
            EndPoint tempEPFrom = new IPEndPoint(0, 0);

            int estabTS = HiResTimer.MilliSeconds;

            try
            {
                while (!closed)
                {
                    int timeout = GetNextPollTimeout();
                    if (timeout < 0)
                    {
                        Logger.DebugLog(logFlagUDT, "next timeout " + timeout);
                        timeout = 0;
                    }

                    // Socket.Poll takes microseconds; this timeout is in milliseconds.
                    bool bDataAvailable = udpSocket.Poll(timeout * 1000, SelectMode.SelectRead);

                    // see if there is an error in socket reading
                    if (bDataAvailable)
                    {
                        try
                        {
                            // A fresh 1500-byte buffer is used for every datagram.
                            byte[] data = new byte[Constant.InitialMSS];
                            int len = udpSocket.ReceiveFrom(data, ref tempEPFrom);

                            // Only the address is compared. The port is then taken from the
                            // datagram, so the session follows the peer if its port changes.
                            if (peerEP.Address.Equals(((IPEndPoint)tempEPFrom).Address)) // compare remote ip address
                            {
                                P2PStats.RawBytesRecved(len);

                                //this is from the new port
                                peerEP.Port = ((IPEndPoint)tempEPFrom).Port;

                                lastRecvTS = HiResTimer.MilliSeconds;
                                SOLROTIA.UDT.packets.PacketHandler.ParseAndHandle(data, len, this);
                            }
                            else
                            {
                                Logger.DebugLog(logFlagUDTError,
                                    "caught a strayed packets from " + tempEPFrom.ToString());
                            }
                        }
                        catch (SocketException e)
                        {
                            // Socket errors are reported via OnError, but the loop keeps running.
                            Logger.DebugLog(logFlagUDTError, "caught an socket error " + e.ToString());
                            response.OnError();
                        }
                    }

                    if (connecting)
                    {
                        // Measured from thread start, after the optional 1 s delay.
                        if (HiResTimer.TimeElapseInSeconds(estabTS) > connectionTimeout / 1000)
                        {
                            Connected = false;
                            response.OnConnectionDone(false);
                            break;
                        }
                        // Called on every pass. SendHandShake itself limits initial handshakes to
                        // one per 250 ms.
                        SendHandShake(HandShakeConnType.InitialHS);
                    }
                    else
                    {
                        // Runs only after the handshake completes, since sender traffic before
                        // that has no connected peer.
                        PerformVariousTimeout();
                        sender.SendDataPacket();
                    }
                }
            }
            catch (Exception e)
            {
                // Any other exception ends the worker thread after OnError is reported.
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.DFC_SendUDPPacketFailed,
                    "exception in workthread " + e.ToString(), e);
                response.OnError();
            }

            bThreadRunning = false;
            Logger.DebugLog(logFlagUDT, "UDTSession WorkerThread end");
        }

        /// <summary>
        /// On keep-alive timeout it returns without retransmitting. closed is not changed here, so
        /// unless the handler closes the session, the notification repeats on each later pass.
        /// </summary>
        private void PerformVariousTimeout()
        {
            if (HiResTimer.TimeElapseInMillSeconds(lastRecvTS) > keepAliveTimeout)
            {
                response.OnKeepaliveTimeout();
                return;
            }
            else
            {
                if (HiResTimer.TimeElapseInMillSeconds(lastSentTS) > keepAliveInterval)
                    SendUDTPacket(new KeepAlivePacket());

                // retransmit for loss packets
                sender.ReTransmitPacket();
            }
        }

        /// <summary>
        /// Responses go out at once. Initial handshakes are sent only when more than 250 ms have
        /// passed since the last one.
        /// </summary>
        private void SendHandShake(HandShakeConnType connType)
        {
            if ((connType != HandShakeConnType.InitialHS)
                || HiResTimer.TimeElapseInMillSeconds(lastHandshakeSent) > connectionPacketInterval)
            {
                Logger.DebugLog(logFlagUDT, "SendHandShake type " + connType);
                handshake.ConnType = connType;
                SocketSendTo(handshake.Encode(), peerEP);

                // Sent to ports peerEP.Port+1 through +9, and only while no packet has yet been
                // received.
                if (bTryNextPorts && connType == HandShakeConnType.InitialHS && lastRecvTS < 0)
                {
                    byte[] ba = handshake.Encode();
                    for (int k = 1; k < 10; k++)
                    { 
                        SocketSendTo(ba, new IPEndPoint(peerEP.Address, peerEP.Port + k));
                    }
                }
                lastHandshakeSent = HiResTimer.MilliSeconds;
            }
        }

        #endregion

        #region Packet Handlers

        /// <summary>
        /// Data arriving before the handshake completes is dropped.
        /// </summary>
        public void OnDataPacket(DataPacket packet)
        {
            if (Connected)
                receiver.OnDataPacket(packet);
        }

        public void OnAckPacket(AckPacket packet)
        {
            // The peer's advertised receive window bounds the congestion control before the sender
            // processes the ack.
            cc.RWnd = packet.RecvWindowSize;
            sender.OnAck(packet);
        }

        public void OnNackPacket(NackPacket packet)
        {
            sender.OnNack(packet);
        }

        public void OnHandshakePacket(HandshakePacket hsFromPeer)
        {
            Logger.DebugLog(logFlagUDT, "OnHandshakePacket type " + hsFromPeer.ConnType);
            receiver.OnHandshakePacket(hsFromPeer);
            // The MSS only ever shrinks to the smaller of the two sides. For example, 1500 locally
            // and 1400 from the peer gives 1400 for both.
            if (hsFromPeer.maxPktSize < parameters.MSS)
            {
                parameters.MSS = hsFromPeer.maxPktSize;
                handshake.maxPktSize = hsFromPeer.maxPktSize;
            }

            cc.RWnd = hsFromPeer.MaxFlowWindowSize;

            // Both ends answer each initial handshake, and each end becomes connected when it
            // receives a response while still connecting.
            if (hsFromPeer.ConnType == HandShakeConnType.InitialHS) // reply back a handshake packet for the initial hs packet
            {
                SendHandShake(HandShakeConnType.RespToInitalHS);
            }
            else if (connecting &&
                hsFromPeer.ConnType == HandShakeConnType.RespToInitalHS) // on connecting?
            {
                Connected = true;
                connecting = false;
                response.OnConnectionDone(true);
            }
        }

        /// <summary>
        /// Nothing to do: the worker already updated lastRecvTS for every datagram from the peer.
        /// </summary>
        public void OnKeepalivePacket(KeepAlivePacket packet)
        {
            //each time we recv a pkt, timeout is disabled
        }

        /// <summary>
        /// Setting closed ends the worker loop without sending a shutdown back.
        /// </summary>
        public void OnShutdownPacket(ShutdownPacket packet)
        {
            response.OnShutdown();
            closed = true;
        }

        #endregion

        /// <summary>
        /// Bytes are counted before sending, so a failed send is still included in the stats.
        /// </summary>
        private void SocketSendTo(byte[] buffer, IPEndPoint peerEP)
        {
            P2PStats.RawBytesSent(buffer.Length);
            udpSocket.SendTo(buffer, peerEP);
        }
    }
}
