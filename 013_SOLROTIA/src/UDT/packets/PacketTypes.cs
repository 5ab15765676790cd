/*
 * Defines UDT packet type codes, handshake kinds, data-packet kinds, and IPacketHandler, the
 * callbacks a parsed packet is dispatched to. UDTSession implements them. Data (100) is set apart
 * from the control types 0 to 5.
 */
namespace SOLROTIA.UDT.packets
{
    public enum DataPacketType
    {
        Middle = 0,
        Last = 1,
        First = 2,
        OnlyOne = 3,
    }

    public enum HandShakeConnType
    {
        /// <summary>
        /// Each InitialHS is answered with RespToInitalHS, and receiving that reply completes a
        /// connect.
        /// </summary>
        InitialHS = 0,
        RespToInitalHS = 1,
    }

    public interface IPacketHandler
    {
        void OnDataPacket(DataPacket packet);
        void OnAckPacket(AckPacket packet);
        void OnNackPacket(NackPacket packet);
        void OnHandshakePacket(HandshakePacket packet);
        void OnKeepalivePacket(KeepAlivePacket packet);
        void OnShutdownPacket(ShutdownPacket packet);
    }

    public enum UDTPacketType
    {
        HandShake = 0,
        KeepAlive = 1,
        Ack = 2,
        Nack = 3,
        Shutdown = 5,
        Data = 100,
    }
}
