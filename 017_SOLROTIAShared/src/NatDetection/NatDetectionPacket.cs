/*
 * Base NAT-detection packet: an int32 type and an int32 sequence number. Subclasses read and write
 * their own body through the _Decode and _Encode hooks, which do nothing here. Decode and Encode
 * handle the 8-byte header before calling the hook, so subclass fields always follow the header. A
 * header-only packet is therefore exactly 8 bytes.
 */
using System;
using System.IO;

namespace SOLROTIA.Shared.NatDetection
{
    public class NatDetectionPacket
    {
        public PacketTypes Type { get; set; }
        public int SeqNo { get; set; }

        public void Decode(byte[] data, int size)
        {
            // Only the first size bytes of data are read; any extra buffer space is ignored.
            using (MemoryStream ms = new MemoryStream(data, 0, size))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    Decode(reader);
                }
            }
        }

        public byte[] Encode()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    Encode(writer);
                    // ToArray runs before the using blocks close the stream.
                    return ms.ToArray();
                }
            }
        }

        public void Decode(BinaryReader reader)
        {
            // The type is read as a little-endian int32, so its low byte is the first byte of the
            // packet, which PacketParser reads directly.
            Type = (PacketTypes)reader.ReadInt32();
            SeqNo = reader.ReadInt32();
            _Decode(reader);
        }
        public void Encode(BinaryWriter writer)
        {
            writer.Write((int)Type);
            writer.Write(SeqNo);
            _Encode(writer);
        }

        public override string ToString()
        {
            return "type " + Type + " seq " + SeqNo;
        }

        public virtual void _Decode(BinaryReader reader)
        { }
        public virtual void _Encode(BinaryWriter writer)
        { }
    }
}
