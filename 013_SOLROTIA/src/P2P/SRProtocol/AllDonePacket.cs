/*
 * Header-only packet of type PT_Transport_AllDone, with no body.
 */
using System;

namespace SOLROTIA.P2P.SRProtocol
{
    public class AllDonePacket : BasePacket
    {
        public AllDonePacket()
        {
            Type = SRPacketTypes.PT_Transport_AllDone;
        }


    }
}
