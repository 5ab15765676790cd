/*
 * Holds the data packet body that follows the common header: a 4-byte sequence number, a 2-byte
 * packet type, a 2-byte message number, and then the payload. The payload is written without a
 * length, so on decode it is whatever remains of the datagram.
 */
using System;
using System.IO;

namespace SOLROTIA.UDT.packets
{
    public class DataPacket : UDTPacket
    {
        public int PacketSeqNo { get; set; }

        public ushort MessageNo { get; set; }

        public DataPacketType DPType { get; set; }

        public bool Retransmitted { get; set; }
        public byte[] Payload { get; set; }

        /// <summary>
        /// Decode limits the stream to the datagram size, so ReadBytes returns the rest of the
        /// datagram, at most 1500 bytes.
        /// </summary>
        int MaxRead = 1500;

        public DataPacket()
        {
            Type = UDTPacketType.Data;
        }

        public override void _Decode(BinaryReader reader)
        {
            PacketSeqNo = reader.ReadInt32();
            DPType = (DataPacketType)reader.ReadUInt16();
            MessageNo = reader.ReadUInt16();
            Payload = reader.ReadBytes(MaxRead);
        }
        public override void _Encode(BinaryWriter writer)
        {
            writer.Write(PacketSeqNo);
            writer.Write((ushort)DPType);
            writer.Write(MessageNo);
            writer.Write(Payload);
        }

        public override string ToString()
        {
            return "data packet seq no " + PacketSeqNo + " type " + Type + " ts " + TimeStamp;
        }
    }
}
