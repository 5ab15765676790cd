/*
 * Requests a relay between two users by writing the peer's GUID and then the sender's GUID, 32
 * bytes in all. Decoding reads them back in the same order.
 */
using System;
using System.IO;
using SOLROTIA.Logging;
using SOLROTIA.NatDetection.Client;

namespace SOLROTIA.P2P.SRProtocol
{
    public class RelayRequestPacket:BasePacket
    {
        public Guid PeerUserId { get; set; }
        public Guid MyUserId { get; set; }

        public RelayRequestPacket()
        {
            Type = SRPacketTypes.PT_Relay_Request;
        }

        public override void _Decode(BinaryReader reader)
        {
            PeerUserId = new Guid(reader.ReadBytes(16));
            MyUserId = new Guid(reader.ReadBytes(16));
        }

        public override void _Encode(BinaryWriter writer)
        {
            writer.Write(PeerUserId.ToByteArray());
            writer.Write(MyUserId.ToByteArray());
        }

        public override string ToString()
        {
            // Only the peer identifier is shown; MyUserId is left out of the text.
            return "RelayRequestPacket peer id "+PeerUserId.ToString();
        }
    }
}
