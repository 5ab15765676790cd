/*
 * Bandwidth-test packet whose body is 5120 zero bytes from a shared array, 5132 bytes with the
 * 12-byte header; decoding reads and discards the body. As a response, it keeps its SeqNo when
 * sent.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.SRProtocol
{
    public class BWTestPacket : BasePacket
    {
        const int payloadSize = 5120;
        static byte[] dummy = new byte[payloadSize]; // 5K

        public BWTestPacket()
        {
            Type = SRPacketTypes.PT_Bandwidth_Testing;
        }

        public override void _Decode(BinaryReader reader)
        {
            byte[] buffer = reader.ReadBytes(payloadSize);
        }

        public override void _Encode(BinaryWriter writer)
        {
            writer.Write(dummy);
        }

		public override bool IsResponse()
		{
			return true;
		}
    }
}
