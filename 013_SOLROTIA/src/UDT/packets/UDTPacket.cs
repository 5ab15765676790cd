/*
 * Defines the shared 8-byte header: type (1 byte), version (1 byte), ConnID (2 bytes) and
 * TimeStamp (4 bytes). Subclasses add their body through _Encode and _Decode, which run right
 * after the header in the same order. BinaryWriter and BinaryReader use little-endian order for
 * the multi-byte fields.
 */
using System;
using System.IO;
using SOLROTIA.UDT;

namespace SOLROTIA.UDT.packets
{
    public abstract class UDTPacket
    {
        /// <summary>
        /// This 8 matches the 1 + 1 + 2 + 4 bytes written by Encode.
        /// </summary>
        public static int UDTPacketHeaderSize = 8;

        public UDTPacketType Type { get; set; }
        public byte Version { get; set; }
        public ushort ConnID { get; set; } // form source in 1 way traffic
        public int TimeStamp { get; set; } // in millseconds

        public void Decode(Byte[] data, int size)
        {
            // Only the first size bytes are wrapped, so any spare bytes in a larger receive buffer
            // are not read.
            using (MemoryStream ms = new MemoryStream(data, 0, size))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Decode(reader);
            }
        }

        public byte[] Encode() 
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                Encode(writer);
                return ms.ToArray();
            }
        }

        public void Decode(BinaryReader reader) 
        {
            Type = (UDTPacketType)reader.ReadByte();
            Version = reader.ReadByte();
            ConnID = reader.ReadUInt16();
            TimeStamp = reader.ReadInt32();
            _Decode(reader);
        }

        public void Encode(BinaryWriter writer)
        {
            writer.Write((byte)Type);
            writer.Write(Version);
            writer.Write(ConnID);
            writer.Write(TimeStamp);
            _Encode(writer);
        }

        /// <summary>
        /// The empty defaults serve packet types that have no body beyond the header.
        /// </summary>
        public virtual void _Decode(BinaryReader reader) { }
        public virtual void _Encode(BinaryWriter writer) { }
    }
}
