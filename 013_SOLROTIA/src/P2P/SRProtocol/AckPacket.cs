/*
 * Header-only packet of type PT_Transport_Ack, with no body.
 */
using System;
namespace SOLROTIA.P2P.SRProtocol
{
    public class AckPacket : BasePacket
    {
        public AckPacket()
        {
            Type = SRPacketTypes.PT_Transport_Ack;
        }


    }
}
