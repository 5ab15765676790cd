/*
 * Declares the contracts between the P2P layer and its transports. A caller drives IP2PTransport
 * by registering an IP2PTransportResponse, setting peer info, then calling Connect and SendMsg.
 * Results flow back through the response methods. The other interfaces receive parsed server,
 * relay and transport packets. The two that extend IUnexpectedPacket also get its
 * OnUnexpectedPacket notification.
 */
using System;
using System.Net;
using System.Net.Sockets;

using SOLROTIA.P2P.SRProtocol;

namespace SOLROTIA.P2P
{
    public interface IP2PTransport
    {
        void SetMessageHandler(IP2PTransportResponse handler);
        /// <summary>
        /// Supplies a direct UDP peer. The socket is passed in by the caller rather than created by
        /// the transport.
        /// </summary>
        void SetP2PPeerInfo(IPEndPoint peerEP, Socket udpSocket, bool bPeerNeedToSendFirst, bool bTryNextPorts);
        void SetRelayPeerInfo(Guid peerName);
        void Connect();
        bool SendMsg(byte[] message, int length);
        /// <summary>
        /// Both figures are returned through the ref parameters.
        /// </summary>
        void GetSendStats(ref int missAcks, ref int lossPackets);
        void Close();
    }

    public interface IP2PTransportResponse
    {
        void OnTransportPacket(byte[] message);
        void OnShutdown();
        void OnKeepaliveTimeout();
        void OnError();
        /// <summary>
        /// Called with false when the connection attempt fails.
        /// </summary>
        void OnConnectionDone(bool bConnected);
    }

    public interface IRelayPacketHandler
    {
        void OnRelayRequest(RelayRequestPacket pkt);
    }

    public interface ISRPacketHandler
    {
        void OnOffer(OfferPacket pkt);
        void OnAnswer(AnswerPacket pkt);
    }

    public interface ISRProtocolResponse : IUnexpectedPacket
    {
        void OnConnectionDone(bool succeeded);
        void OnRegister(RegisterPacket pkt);
        void OnRegisterResponse(RegisterResponse pkt);
        void OnDisconnect();
    }

    public interface ITranportPacketHandler : IUnexpectedPacket
    {
        void OnMessagePacket(MessagePacket message);
        void OnAckPacket(SOLROTIA.P2P.SRProtocol.AckPacket ack);
        void OnAllDonePacket(AllDonePacket allDone);
        void OnBWTestRequest(BWTestRequest bwReq);
        void OnBWTestPacket(BWTestPacket bwPkt);
    }

    public interface IUnexpectedPacket
    {
        void OnUnexpectedPacket();
    }
}
