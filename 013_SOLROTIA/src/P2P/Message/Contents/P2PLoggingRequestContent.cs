/*
 * Message contents that tell a peer to start or stop streaming its logs to a TCP server, with a
 * salt and hash the receiver checks first. Fields are written with no length prefixes, in the
 * fixed order TurnOn, EventKey, Destination, SendInterval, TotalTime, address, port, flags, salt,
 * hash, and are read back in that same order.
 */
using System;
using System.Net;
using System.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class P2PLoggingRequestContent : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.P2PLoggingRequest; }
        }

        public bool TurnOn { get; set; }
        public int EventKey { get; set; }

        public Guid Destination { get; set; }
        public int SendInterval { get; set; }
        // total logging time by minutes
        public int TotalTime { get; set; }

        public IPEndPoint ServerAddress { get; set; }
        public int P2PLoggingFlags { get; set; }

        public byte[] Salt { get; set; }
        public byte[] Hash { get; set; }

        public P2PLoggingRequestContent()
            : base()
        {

        }

        #region implementation
        protected override void InitializeContents(BinaryReader reader)
        {
            TurnOn = reader.ReadBoolean();
            EventKey = reader.ReadInt32();
            Destination = new Guid(reader.ReadBytes(16));
            SendInterval = reader.ReadInt32();
            TotalTime = reader.ReadInt32();

            // Exactly 4 address bytes are read, so ServerAddress must be IPv4 for the written and
            // read layouts to line up.
            ServerAddress = new IPEndPoint(
                        new IPAddress(reader.ReadBytes(4)),
                        reader.ReadInt32());

            P2PLoggingFlags = reader.ReadInt32();

            Salt = reader.ReadBytes(16);
            Hash = reader.ReadBytes(32);
        }


        protected override void WriteContents(BinaryWriter writer)
        {
            writer.Write(TurnOn);
            writer.Write(EventKey);
            writer.Write(Destination.ToByteArray());
            writer.Write(SendInterval);
            writer.Write(TotalTime);

            writer.Write(ServerAddress.Address.GetAddressBytes());
            writer.Write(ServerAddress.Port);

            writer.Write(P2PLoggingFlags);

            // Salt and Hash are written as raw bytes and the reader takes 16 and 32 bytes back, so
            // they must be exactly those lengths.
            writer.Write(Salt);
            writer.Write(Hash);
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }

        #endregion        
    }
}
