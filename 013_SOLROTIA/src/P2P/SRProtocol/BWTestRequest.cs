/*
 * Asks the peer to start or stop bandwidth-test traffic with a one-byte boolean body, 13 bytes in
 * all. As a response, it keeps the SeqNo set before sending.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.SRProtocol
{
    public class BWTestRequest : BasePacket
    {
        // start=1, stop=0
        public bool StartOrStop { get; set; }

        public BWTestRequest()
        {
            Type = SRPacketTypes.PT_Send_Me_Bandwidth_Testing;
        }

        public override void _Decode(BinaryReader reader)
        {
            StartOrStop = reader.ReadBoolean();
        }

        public override void _Encode(BinaryWriter writer)
        {
            writer.Write(StartOrStop);
        }

		public override bool IsResponse()
		{
			return true;
		}
    }
}
