/*
 * Message contents listing stored fragment descriptions for a peer to delete. The body is only a
 * FragDescriptionList2, serialized by that list's own Initialize and WriteData.
 */
using System;
using System.IO;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.P2P.Message.Contents
{
    public class DeleteStoredFragsContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.DeleteStoredFrags; }
        }

        public FragDescriptionList2 StoredFragDescriptions { get; set; }

        public DeleteStoredFragsContents(Guid senderName, FragDescriptionList2 fragDescs)
            : base(senderName)
        {
            StoredFragDescriptions = fragDescs;
        }

        public DeleteStoredFragsContents()
            : base()
        {
            // Because the list starts empty, an object built this way can be written without
            // setting the list first.
            StoredFragDescriptions = new FragDescriptionList2();
        }

        protected override void InitializeContents(BinaryReader reader)
        {
            StoredFragDescriptions = new FragDescriptionList2();
            StoredFragDescriptions.Initialize(reader);
        }

        protected override void WriteContents(BinaryWriter writer)
        {
            if (StoredFragDescriptions != null)
            {
                StoredFragDescriptions.WriteData(writer);
                return;
            }
            // A null list is rejected with ArgumentNullException before any body bytes are
            // written.
            throw new ArgumentNullException("StoredFragDescriptions");
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }
    }
}
