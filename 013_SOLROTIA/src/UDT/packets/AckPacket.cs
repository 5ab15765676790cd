/*
 * Carries an acknowledgement as four 32-bit integers. _Decode reads them in the same fixed order
 * that _Encode writes them, so reordering either method breaks the other side.
 */
using System.IO;

namespace SOLROTIA.UDT.packets
{
	public class AckPacket : UDTPacket
	{
		public int SeqNoAcked { get; set; }
		public int RecvWindowSize { get; set; }
		public int YourTimeStamp { get; set; }
		public int OneWayDelay { get; set; }

        public AckPacket()
		{
			Type = UDTPacketType.Ack;
		}


		public override void _Decode(BinaryReader reader)
		{
			SeqNoAcked = reader.ReadInt32();
			RecvWindowSize = reader.ReadInt32();
			YourTimeStamp = reader.ReadInt32();
			OneWayDelay = reader.ReadInt32();
		}

		public override void _Encode(BinaryWriter writer)
		{	
			writer.Write(SeqNoAcked);
			writer.Write(RecvWindowSize);
			writer.Write(YourTimeStamp);
			writer.Write(OneWayDelay);
		}

		/// <summary>
		/// The text form shows only the acknowledged sequence number and the one-way delay.
		/// </summary>
		public override string ToString() { return "ack seq no "+SeqNoAcked+" owt "+OneWayDelay; }
	}
}
