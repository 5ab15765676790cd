/*
 * Routes one complete packet from the receive buffer to the matching callback on the handler
 * object. The handler is tried as each of four interfaces in turn: registration, offer and answer,
 * relay, then transport. The first group that knows the packet type decodes a fresh packet and
 * calls the handler. A type that no implemented group claims ends in OnUnexpectedPacket.
 */
using System;

namespace SOLROTIA.P2P.SRProtocol
{
    internal static class PacketParser
    {
        public static void ParseAndHandlePacket(byte[] buffer, int size, IUnexpectedPacket response)
        {
            // Uses only the low byte of the two-byte type field, which begins right after the
            // 4-byte length in the little-endian header.
            SRPacketTypes type = (SRPacketTypes)buffer[4];

            if (response is ISRProtocolResponse &&
                ParseAndHandleRegisterPacket(buffer, size, type, (ISRProtocolResponse)response))
            {
                return;
            }

            if (response is ISRPacketHandler &&
                ParseAndHandleExchangePacket(buffer, size, type, (ISRPacketHandler)response))
            {
                return;
            }

            if (response is IRelayPacketHandler &&
                ParseAndHandleRelayPacket(buffer, size, type, (IRelayPacketHandler)response))
            {
                return;
            }

            if (response is ITranportPacketHandler &&
                ParseAndHandleTransportPacket(buffer, size, type, (ITranportPacketHandler)response))
            {
                return;
            }

            response.OnUnexpectedPacket();
        }

        /// <summary>
        /// Returns false for any type other than the two registration packets, so the caller moves
        /// on to the next group.
        /// </summary>
        private static bool ParseAndHandleRegisterPacket(byte[] buffer, int size, SRPacketTypes type, ISRProtocolResponse response)
        {
            bool bHandled = false;

            switch (type)
            {
                case SRPacketTypes.PT_SR_Register:
                    response.OnRegister(CreatePacket<RegisterPacket>(buffer, size));
                    bHandled = true;
                    break;
                case SRPacketTypes.PT_SR_RegisterResponse:
                    response.OnRegisterResponse(CreatePacket<RegisterResponse>(buffer, size));
                    bHandled = true;
                    break;
            }

            return bHandled;
        }

        private static bool ParseAndHandleExchangePacket(byte[] buffer, int size, SRPacketTypes type, ISRPacketHandler response)
        {
            bool bHandled = false;

            switch (type)
            {
                case SRPacketTypes.PT_SR_Offer:
                    response.OnOffer(CreatePacket<OfferPacket>(buffer, size));
                    bHandled = true;
                    break;
                case SRPacketTypes.PT_SR_Answer:
                    response.OnAnswer(CreatePacket<AnswerPacket>(buffer, size));
                    bHandled = true;
                    break;
            }

            return bHandled;
        }

        private static bool ParseAndHandleRelayPacket(byte[] buffer, int size, SRPacketTypes type, IRelayPacketHandler response)
        {
            bool bHandled = false;

            switch (type)
            {
                case SRPacketTypes.PT_Relay_Request:
                    response.OnRelayRequest(CreatePacket<RelayRequestPacket>(buffer, size));
                    bHandled = true;
                    break;
            }

            return bHandled;
        }

        /// <summary>
        /// Besides messages, handles acks, all-done markers, bandwidth-test data and bandwidth-test
        /// requests; any other type returns false.
        /// </summary>
        private static bool ParseAndHandleTransportPacket(byte[] buffer, int size, SRPacketTypes type, ITranportPacketHandler response)
        {
            bool bHandled = false;

            switch (type)
            {
                case SRPacketTypes.PT_Transport_Message:
                    // DataBuffer gets its own copy because buffer is the receive buffer, which
                    // SRProtocolHandler shifts and refills once this call returns.
                    MessagePacket pkt = CreatePacket<MessagePacket>(buffer, size);
					pkt.DataBuffer = new byte[size];
                    Array.Copy(buffer, pkt.DataBuffer, size);
                    response.OnMessagePacket(pkt);
                    bHandled = true;
                    break;
                case SRPacketTypes.PT_Transport_Ack:
                    response.OnAckPacket(CreatePacket<AckPacket>(buffer, size));
                    bHandled = true;
                    break;
                case SRPacketTypes.PT_Transport_AllDone:
                    response.OnAllDonePacket(CreatePacket<AllDonePacket>(buffer, size));
                    bHandled = true;
                    break;
                case SRPacketTypes.PT_Bandwidth_Testing:
                    response.OnBWTestPacket(CreatePacket<BWTestPacket>(buffer, size));
                    bHandled = true;
                    break;
                case SRPacketTypes.PT_Send_Me_Bandwidth_Testing:
                    response.OnBWTestRequest(CreatePacket<BWTestRequest>(buffer, size));
                    bHandled = true;
                    break;
            }

            return bHandled;
        }

        /// <summary>
        /// Decoding is limited to the packet's own size bytes, so a body read can never reach the
        /// next packet queued behind it in the buffer.
        /// </summary>
        private static T CreatePacket<T>(byte[] buffer, int size) where T : BasePacket, new()
        {
            T t = new T();
            t.Decode(buffer, size);
            return t;
        }
    }
}
