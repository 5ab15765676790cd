/*
 * Transport message whose DataBuffer holds the whole raw packet, header included, copied in by
 * PacketParser on receipt. EncodeDataBuffer rewrites the header in place at the front of
 * DataBuffer with length DataBuffer.Length, so the array needs at least 12 bytes.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.SRProtocol
{
    public class MessagePacket : BasePacket
    {
        public byte[] DataBuffer { get; set; }

        public MessagePacket()
        {
            Type = SRPacketTypes.PT_Transport_Message;
        }

        public override void _Encode(BinaryWriter writer)
        {
        }

        public void EncodeDataBuffer()
        {
            using (MemoryStream stream = new MemoryStream(this.DataBuffer))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    this.Encode(writer);
                    writer.Seek(0, SeekOrigin.Begin);
                    writer.Write((int)stream.Length);
                }
            }
        }

    }
}
