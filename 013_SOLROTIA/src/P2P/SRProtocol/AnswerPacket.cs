/*
 * Serializes the answer side of an exchange as fixed-width binary: a result code and a relay flag,
 * followed by the exchange fields inherited from ExchangePacket. _Decode must read fields in
 * exactly the order _Encode writes them, and with an IPv4 address the body is 48 bytes. The packet
 * reports itself as a response.
 */
using System;
using System.IO;
using System.Net;
using SOLROTIA.Logging;
using SOLROTIA.NatDetection.Client;

namespace SOLROTIA.P2P.SRProtocol
{
    public class AnswerPacket : ExchangePacket
    {
        public P2PConnectionResult Result { get; set; }
        public bool ForceRelay { get; set; }
        public AnswerPacket()
        {
            Type = SRPacketTypes.PT_SR_Answer;
        }

        public override void _Decode(BinaryReader reader)
        {
            Result = (P2PConnectionResult)reader.ReadByte();
            ForceRelay = reader.ReadBoolean();
            // The sender GUID comes before the recipient here, which is the reverse of
            // OfferPacket's order.
            FromUserId = new Guid(reader.ReadBytes(16));
            ToUserId = new Guid(reader.ReadBytes(16));
            MyNatType = (NatType)reader.ReadByte();
            var ip = new IPAddress(reader.ReadBytes(4));
            var port = reader.ReadInt32();
            // The values are logged first because IPEndPoint throws for a port outside 0–65535.
            if(port<0 || port>65535)
            {
                LANVADEXLogger.Debug(LogKey.SystemDebug, " from "+FromUserId+" to "+ToUserId+" address "+ip.ToString() + " port " + port);
            }
            MyAddress = new IPEndPoint(ip, port);
            NeedToSendFirst = reader.ReadBoolean();
            ConnectionID = reader.ReadInt32();
        }

        public override void _Encode(BinaryWriter writer)
        {
            writer.Write((byte)Result);
            writer.Write(ForceRelay);
            writer.Write(FromUserId.ToByteArray());
            writer.Write(ToUserId.ToByteArray());
            writer.Write((byte)MyNatType);
            if (MyAddress == null)
            {
                MyAddress = new IPEndPoint(0, 0);
            }
            writer.Write(MyAddress.Address.GetAddressBytes());
            writer.Write(MyAddress.Port);
            writer.Write(NeedToSendFirst);
            writer.Write(ConnectionID);
        }

        public override string ToString()
        {
            return base.ToString()+" "+Result;
        }

        public override bool IsResponse()
        {
            return true;
        }
    }
}
