/*
 * Serializes the offer side of an exchange. It writes an incoming-limit flag, the relay mode, both
 * user GUIDs, the NAT type, an IPv4 endpoint, the send-first flag and the connection ID. These are
 * followed by a count-prefixed list of message types stored as 16-bit values. _Decode reads
 * exactly what _Encode writes, so a change to one needs the same change to the other.
 */
using System;
using System.IO;
using System.Net;
using SOLROTIA.NatDetection.Client;

namespace SOLROTIA.P2P.SRProtocol
{
    public class OfferPacket : ExchangePacket
    {
        public bool IncomingLimit { get; set; }
        public RelayMode ForceRelay { get; set; }
        public P2PMessageType[] MessageTypesToSend { get; set; }
        public OfferPacket()
        {
            Type = SRPacketTypes.PT_SR_Offer;
        }
        public override void _Decode(BinaryReader reader)
        {
            IncomingLimit = reader.ReadBoolean();
            ForceRelay = (RelayMode)reader.ReadByte();
            // The recipient GUID comes before the sender here, unlike in AnswerPacket.
            ToUserId = new Guid(reader.ReadBytes(16));
            FromUserId = new Guid(reader.ReadBytes(16));
            MyNatType = (NatType)reader.ReadByte();
            MyAddress = new IPEndPoint(new IPAddress(reader.ReadBytes(4)), reader.ReadInt32());
            NeedToSendFirst = reader.ReadBoolean();
            ConnectionID = reader.ReadInt32();
            var count = reader.ReadInt32();
            var stream = reader.BaseStream;
            // Rejects a negative count before allocating, and on seekable streams also rejects a
            // count that needs more bytes than remain. With 10 bytes left, at most 5 two-byte
            // entries fit, so a count of 6 throws.
            if (count < 0 || (stream.CanSeek && count > (stream.Length - stream.Position) / sizeof(short)))
            {
                throw new InvalidDataException("Invalid message type count " + count);
            }
            MessageTypesToSend = new P2PMessageType[count];
            for (int i = 0; i < MessageTypesToSend.Length; i++)
            {
                MessageTypesToSend[i] = (P2PMessageType)reader.ReadInt16();
            }
        }

        public override void _Encode(BinaryWriter writer)
        {
            writer.Write(IncomingLimit);
            writer.Write((byte)ForceRelay);
            writer.Write(ToUserId.ToByteArray());
            writer.Write(FromUserId.ToByteArray());
            writer.Write((byte)MyNatType);
            // MyAddress must be set before encoding, because no default is substituted here.
            writer.Write(MyAddress.Address.GetAddressBytes());
            writer.Write(MyAddress.Port);
            writer.Write(NeedToSendFirst);
            writer.Write(ConnectionID);
            writer.Write(MessageTypesToSend.Length);
            for (int i = 0; i < MessageTypesToSend.Length; i++)
            {
                writer.Write((Int16)MessageTypesToSend[i]);
            }
        }
        public override string ToString()
        {
            // Each type is followed by a bar, so the text ends with one. MessageTypesToSend must
            // be non-null.
            string types = "";
            for (int i = 0; i < MessageTypesToSend.Length; i++)
            {
                types += MessageTypesToSend[i] + "|";
            }
            return base.ToString() + " " + types;
        }
    }
}
