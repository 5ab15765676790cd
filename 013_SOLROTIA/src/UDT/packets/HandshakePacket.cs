/*
 * Carries handshake parameters as four 32-bit integers, in a fixed order shared by _Decode and
 * _Encode. The connection type travels as its int value.
 */
using System.IO;


namespace SOLROTIA.UDT.packets
{
	public class HandshakePacket : UDTPacket
	{
		public int InitalPktSeqNo { get; set; }
		public int maxPktSize { get; set; }
		public int MaxFlowWindowSize { get; set; }
		public HandShakeConnType ConnType { get; set; }

		public HandshakePacket()
		{
			Type = UDTPacketType.HandShake;
		}

		public override void _Decode(BinaryReader reader)
		{
			InitalPktSeqNo = reader.ReadInt32();
			maxPktSize = reader.ReadInt32();
			MaxFlowWindowSize = reader.ReadInt32();
			// The cast does not check the int, so an unknown value yields an undefined
			// HandShakeConnType instead of failing.
			ConnType = (HandShakeConnType) reader.ReadInt32();
		}

		public override void _Encode(BinaryWriter writer)
		{
			writer.Write(InitalPktSeqNo);
			writer.Write(maxPktSize);
			writer.Write(MaxFlowWindowSize);
			writer.Write( (int)ConnType);
		}

		public override string ToString() { return "Handshake type "+ConnType; }
	}
}
