/*
 * Marks a shutdown packet by its type alone and declares no fields.
 */
namespace SOLROTIA.UDT.packets
{
	public class ShutdownPacket : UDTPacket
	{
		public ShutdownPacket()
		{
			Type = UDTPacketType.Shutdown;
		}
	}
}
