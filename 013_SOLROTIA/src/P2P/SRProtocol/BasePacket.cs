/*
 * Base of every signalling packet, with a 12-byte little-endian header: a 4-byte total length, a
 * 2-byte type, a 2-byte version and a 4-byte sequence number. The body follows, written by each
 * subclass in _Encode and read in _Decode. Encode writes the whole packet, then goes back and
 * overwrites the length field with the stream's final size. IsResponse tells
 * SRProtocolHandler.SendPacket whether to keep the SeqNo or assign a new one.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.SRProtocol
{
    public abstract class BasePacket
    {
        public  SRPacketTypes Type { get; set; }
        public  int SeqNo {get; set;}

        protected int Length;
        protected Int16 version;

        public BasePacket()
        {
            version = 3;
        }

        public void Decode(byte[] data, int size)
        {
            using (MemoryStream memoryStream = new MemoryStream(data, 0, size))
            {
                using (BinaryReader reader = new BinaryReader(memoryStream))
                {
                    Decode(reader);
                }
            }
        }

        public byte[] Encode()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    Encode(writer);
                    // Length holds whatever was last decoded, so the real size is written over it
                    // here; a RegisterPacket, for example, comes to 64 bytes.
                    writer.Seek(0, SeekOrigin.Begin);
                    writer.Write((int)stream.Length);
                    return stream.ToArray();
                }
            }
        }

        public void Decode(BinaryReader reader)
        {
            Length = reader.ReadInt32();
            Type = (SRPacketTypes)reader.ReadInt16();
            version = reader.ReadInt16();
            SeqNo = reader.ReadInt32();

            _Decode(reader);
        }

        public void Encode(BinaryWriter writer)
        {
            writer.Write(Length);
            writer.Write((Int16)Type);
            writer.Write(version);
            writer.Write(SeqNo);

            _Encode(writer);

        }
        public override string ToString()
        {
            return Type + " seq " + SeqNo;
        }

        public virtual void _Decode(BinaryReader reader) { }
        public virtual void _Encode(BinaryWriter writer) { }
		
		public virtual bool IsResponse()
		{
			return false;
		}
    }
}
