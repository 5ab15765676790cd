/*
 * Message contents signalling that a restore transfer has finished. It has no fields of its own,
 * so reading and writing add nothing beyond the base class.
 */
using System;
using System.IO;
using SOLROTIA.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class RestoreTransferCompleteContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.RestoreTransferComplete; }
        }

        public RestoreTransferCompleteContents(Guid senderName)
            : base(senderName)
        {
        }
        public RestoreTransferCompleteContents()
        {
        }
        /// <summary>
        /// No body bytes are read, matching WriteContents, which writes none.
        /// </summary>
        protected override void InitializeContents(BinaryReader reader)
        {
        }

        protected override void WriteContents(BinaryWriter writer)
        {
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }
    }
}
