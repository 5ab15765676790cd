/*
 * Message contents for an ErasedAhead notice, which carries no body of its own, so both
 * serialization hooks are empty.
 */
using System;
using System.IO;
using SOLROTIA.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class ErasedAheadContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.ErasedAhead; }
        }

        public ErasedAheadContents(Guid senderName)
            : base(senderName)
        {
        }
        public ErasedAheadContents()
        {
        }

        /// <summary>
        /// Nothing is read here, matching WriteContents, which writes nothing; a change to one
        /// needs the other and ObjectVersion.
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
