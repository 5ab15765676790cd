/*
 * Message contents that ask a peer to verify another machine, carrying that machine's GUID and a
 * hash string of sourced fragments.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class RSVRequestContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.RSVRequest; }
        }

        public Guid MachineToVerify { get; set; }
        public string SourcedFragsHash { get; set; }

        public RSVRequestContents(Guid senderName, Guid machineToVerify, string sourcedFragsHash)
            : base(senderName)
        {
            MachineToVerify = machineToVerify;
            SourcedFragsHash = sourcedFragsHash;
        }

        /// <summary>
        /// SourcedFragsHash stays null here and must be set before writing, because BinaryWriter
        /// rejects a null string.
        /// </summary>
        public RSVRequestContents()
            : base()
        {
        }

        protected override void InitializeContents(BinaryReader reader) 
        {
            // The length-prefixed hash string comes first and the 16-byte GUID second. This is the
            // reverse of the constructor's argument order, and both the writer and the reader must
            // keep it.
            SourcedFragsHash = reader.ReadString();
            MachineToVerify = new Guid(reader.ReadBytes(16));
        }

        protected override void WriteContents(BinaryWriter writer) 
        {
            writer.Write(SourcedFragsHash);
            writer.Write(MachineToVerify.ToByteArray());
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }
    }
}
