/*
 * A NAT-detection response that carries three endpoints after the common type and sequence header.
 * Each endpoint is written as its address bytes followed by an int32 port. Decoding reads exactly
 * 4 address bytes per endpoint, so only IPv4 endpoints survive the round trip.
 */
using System.IO;
using System.Net;

namespace SOLROTIA.Shared.NatDetection
{
    public class NDResponsePacket : NatDetectionPacket
    {
        public IPEndPoint MappedAddress { get; set; }
        public IPEndPoint SourceAddress { get; set; }
        public IPEndPoint ChangeAddress { get; set; }

        public override void _Decode(BinaryReader reader)
        {
            // The body is 24 bytes, 8 per endpoint, read in the same order Encode writes them.
            MappedAddress = new IPEndPoint(new IPAddress(reader.ReadBytes(4)), reader.ReadInt32());
            SourceAddress = new IPEndPoint(new IPAddress(reader.ReadBytes(4)), reader.ReadInt32());
            ChangeAddress = new IPEndPoint(new IPAddress(reader.ReadBytes(4)), reader.ReadInt32());
        }

        public override void _Encode(BinaryWriter writer)
        {
            // All three endpoints must be set before encoding.
            writer.Write(MappedAddress.Address.GetAddressBytes());
            writer.Write(MappedAddress.Port);
            writer.Write(SourceAddress.Address.GetAddressBytes());
            writer.Write(SourceAddress.Port);
            writer.Write(ChangeAddress.Address.GetAddressBytes());
            writer.Write(ChangeAddress.Port);
        }

        public override string ToString()
        {
            // Only the mapped address is added to the base text.
            return base.ToString() + " " + MappedAddress.ToString();
        }
    }
}
