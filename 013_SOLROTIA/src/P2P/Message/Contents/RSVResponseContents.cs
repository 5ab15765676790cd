/*
 * Reply to an RSV request. The body is a HashesMatch flag followed by the stored fragment
 * descriptions, which FragDescriptionList2 serializes itself.
 */
using System;
using System.IO;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.P2P.Message.Contents
{
    public class RSVResponseContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.RSVResponse; }
        }

        public FragDescriptionList2 StoredFragDescriptions { get; set; }

        public bool HashesMatch { get; set; }

        /// <summary>
        /// HashesMatch is not a constructor argument and stays false until it is set.
        /// </summary>
        public RSVResponseContents(Guid senderName, FragDescriptionList2 fragDescs)
            : base(senderName)
        {
            StoredFragDescriptions = fragDescs;
        }

        public RSVResponseContents()
            : base()
        {
            StoredFragDescriptions = new FragDescriptionList2();
        }

        protected override void InitializeContents(BinaryReader reader) 
        {
            HashesMatch = reader.ReadBoolean();
            StoredFragDescriptions = new FragDescriptionList2();
            StoredFragDescriptions.Initialize(reader);
        }

        protected override void WriteContents(BinaryWriter writer) 
        {
            writer.Write(HashesMatch);
            if (StoredFragDescriptions != null)
            {
                StoredFragDescriptions.WriteData(writer);
                return;
            }
            // When the list is null, this exception comes after the flag byte has already gone to
            // the writer, so the stream is left partly written.
            throw new ArgumentNullException("StoredFragDescriptions");
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }
    }
}
