/*
 * Carries a peer connection through the relay server instead of a direct UDT path. Connect
 * registers with the relay server using the controller's credentials, blocking up to 30 seconds,
 * then sends a relay request naming both users. The server's relay request reply marks the
 * connection ready. Incoming message, ack and all-done packets are forwarded to the owning
 * RemotePeer, and SendMsg writes raw data in paced chunks. Bandwidth-test packets and direct-peer
 * setup are not supported and only log errors.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLROTIA.UDT;
using SOLROTIA.UDT.utils;
using SOLROTIA.Logging;

namespace SOLROTIA.P2P.SRProtocol
{
    public class RelayConnection : BaseConnection, IRelayPacketHandler, ITranportPacketHandler, IUnexpectedPacket, IP2PTransport
    {
        /// <summary>
        /// Set by SetRelayPeerInfo before Connect, and sent as the peer in the relay request.
        /// </summary>
        private Guid peerName;
        private IP2PTransportResponse response;
        /// <summary>
        /// Set only when the response object also handles packets, as RemotePeer does; it stays
        /// null otherwise.
        /// </summary>
        private ITranportPacketHandler tpHandler;
        P2PLogger logger;

        public RelayConnection(P2PLogger _logger)
        {
            logger = _logger;
        }

        // handle incoming
        public void OnRelayRequest(RelayRequestPacket pkt)
        {
            // we are ready
            response.OnConnectionDone(true);
        }

        public void OnMessagePacket(MessagePacket message)
        {
            // Message, ack and all-done packets are passed straight to the owner's handlers.
            tpHandler.OnMessagePacket(message);
        }

        public void OnAckPacket(AckPacket ack)
        {
            tpHandler.OnAckPacket(ack);
        }

        public void OnAllDonePacket(AllDonePacket allDone)
        {
            tpHandler.OnAllDonePacket(allDone);
        }

        public void OnBWTestRequest(BWTestRequest bwReq)
        {
            // Bandwidth tests are refused for relayed connections in CheckToAcceptPeer and
            // StartUploadBWTesting, so these handlers only log.
            LANVADEXLogger.Error(LogKey.P2P, "RelayConnection::OnBWTestRequest shouldn't be called", new Exception(""));
        }

        public void OnBWTestPacket(BWTestPacket bwPkt)
        {
            LANVADEXLogger.Error(LogKey.P2P, "RelayConnection::OnBWTestPacket shouldn't be called", new Exception(""));
        }

        #region IP2PTransport
        public void SetMessageHandler(IP2PTransportResponse _resp)
        {
            response = _resp;
            if (_resp is ITranportPacketHandler)
            {
                tpHandler = (ITranportPacketHandler)_resp;
            }
        }

        public void SetP2PPeerInfo(IPEndPoint peerEP, Socket udpSocket, 
            bool bPeerNeedToSendFirst, bool bTryNextPorts)
        {
            LANVADEXLogger.Error(LogKey.P2P, "RelayConnection::SetP2PPeerInfo shouldn't be called", new Exception(""));
        }

        public void SetRelayPeerInfo(Guid peerName)
        {
            // need to listen to the packets coming from this name
            // the other end need to send packets based on the name too
            this.peerName = peerName;
        }

        public void Connect()
        {
            // Uses the relay server endpoint with the same credentials as the main registration,
            // and blocks for the whole registration.
            RegisterResult res = Register(P2PController.RelayServerEP, 
                P2PController.UserName, P2PController.Password, false);
            if (res != RegisterResult.Success)
            {
                // tell the call back, something not right, fail
                response.OnConnectionDone(false);
                return;
            }
            // send the connect packet
            RelayRequestPacket rrPkt = new RelayRequestPacket();
            rrPkt.MyUserId = P2PController.UserName;
            rrPkt.PeerUserId = peerName;
            // Success is reported later, when the server's relay request packet arrives in
            // OnRelayRequest.
            protcolHandler.SendPacket(rrPkt);
        }

        /// <summary>
        /// Sends in chunks of at most 1500 bytes, paced at bytesPerMillisecond (5), which is 5000
        /// bytes per second. Stops early if the connection closes.
        /// </summary>
        public bool SendMsg(Byte[] message, int length)
        {
            int bytesPerMillisecond = 5; //this number, if too big, relay server will drop packets
            
            int lengthRemain = length;
            int offset = 0;
            int lengthToSend = 0;
            int timeStart = HiResTimer.MilliSeconds;
            while (lengthRemain > 0 && !closed)
            {
                if (lengthRemain > 1500)
                {
                    lengthToSend = 1500;
                }
                else
                {
                    lengthToSend = lengthRemain;
                }
                // A short send advances offset by what was actually sent, and a zero or negative
                // count aborts with false.
                int lengthSent = protcolHandler.SendRawMessage(message, offset, lengthToSend);
                if (lengthSent <= 0)
                {
                    return false;
                }

                lengthRemain -= lengthSent;
                offset += lengthSent;

                // slowDownMS is how far the send is ahead of the 5-bytes-per-ms schedule. Example:
                // for 4000 bytes, the target is 300 ms after the first 1500 bytes, 600 ms after
                // 3000 and 800 ms after 4000, so the whole send takes about 800 ms.
                int slowDownMS = (length - lengthRemain)/bytesPerMillisecond - HiResTimer.TimeElapseInMillSeconds(timeStart);
                if (slowDownMS > 0)
                    Thread.Sleep(slowDownMS);
            }

            // Also false when the connection closed before every byte went out.
            return (!closed);
        }

        public void GetSendStats(ref int missAcks, ref int lossPackets)
        {
            // The relay path keeps no loss statistics, so both values are reported as zero.
            missAcks = 0;
            lossPackets = 0;
        }

        public void Close()
        {
            CloseConnection();
        }
        #endregion


        public override void OnDisconnect()
        {
            // A dropped relay server connection closes the transport, and closed then stops any
            // SendMsg loop.
            Close();
        }
    }
}
