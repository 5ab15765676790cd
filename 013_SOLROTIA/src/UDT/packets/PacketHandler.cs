/*
 * Sends a raw datagram to the matching handler callback, chosen by its first byte.
 */
using System;

namespace SOLROTIA.UDT.packets
{
    static class PacketHandler
    {
        public static bool ParseAndHandle(Byte[] packet, Int32 size, IPacketHandler packetHandler)
        {
            // The first byte is the type field that UDTPacket.Encode writes first. Each Decode
            // call then reads the whole buffer again, header included, limited to size bytes.
            UDTPacketType pktType = (UDTPacketType)packet[0];
            switch (pktType)
            {
                case UDTPacketType.Data:
                    DataPacket dataPacket = new DataPacket();
                    dataPacket.Decode(packet, size);
                    packetHandler.OnDataPacket(dataPacket);
                    break;
                case UDTPacketType.Ack:
                    AckPacket ackPacket = new AckPacket();
                    ackPacket.Decode(packet, size);
                    packetHandler.OnAckPacket(ackPacket);
                    break;
                case UDTPacketType.Nack:
                    NackPacket nackPacket = new NackPacket();
                    nackPacket.Decode(packet, size);
                    packetHandler.OnNackPacket(nackPacket);
                    break;
                case UDTPacketType.HandShake:
                    HandshakePacket lHandshake = new HandshakePacket();
                    lHandshake.Decode(packet, size);
                    packetHandler.OnHandshakePacket(lHandshake);
                    break;
                case UDTPacketType.KeepAlive:
                    KeepAlivePacket lKeepAlive = new KeepAlivePacket();
                    lKeepAlive.Decode(packet, size);
                    packetHandler.OnKeepalivePacket(lKeepAlive);
                    break;
                case UDTPacketType.Shutdown:
                    ShutdownPacket lShutdown = new ShutdownPacket();
                    lShutdown.Decode(packet, size);
                    packetHandler.OnShutdownPacket(lShutdown);
                    break;
            }
            return true;
        }
    }
}
