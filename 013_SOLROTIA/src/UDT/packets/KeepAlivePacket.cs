/*
 * Marks a keep-alive packet by its type alone and declares no fields.
 */
namespace SOLROTIA.UDT.packets
{
	public class KeepAlivePacket : UDTPacket
	{        
		public KeepAlivePacket()
		{
			Type = UDTPacketType.KeepAlive;
		}
	}
}
