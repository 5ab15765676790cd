/*
 * Message contents carrying a single integer count, written as a four-byte Int32 and read back the
 * same way.
 */
using System;
using System.IO;
using SOLROTIA.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class StoredFragsContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.StoredFrags; }
        }

        public int Count { get; set; }

        /// <summary>
        /// Count stays 0 with this constructor, so 0 is what gets written.
        /// </summary>
        public StoredFragsContents(Guid senderName)
            : base(senderName)
        {
        }
        public StoredFragsContents()
        {
        }
        public StoredFragsContents(Guid senderName, int count)
            : base(senderName)
        {
            Count = count;
        }

        protected override void InitializeContents(BinaryReader reader)
        {
            // Reads the Int32 written by WriteContents; both sides must keep this one-field layout
            // for version 1.
            Count = reader.ReadInt32();
        }

        protected override void WriteContents(BinaryWriter writer)
        {
            writer.Write(Count);
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }
    }
}
