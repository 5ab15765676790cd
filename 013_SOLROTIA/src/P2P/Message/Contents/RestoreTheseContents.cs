/*
 * Restore request that names the chunks to restore and whether to force relaying, layered on the
 * restore header written by the base class.
 */
using System;
using System.IO;
using SOLROTIA.Common.ChunkData;

namespace SOLROTIA.P2P.Message.Contents
{
    public class RestoreTheseContents : BaseRestoreRequestContents
    {
        public ChunkDescriptionList IncludeChunkList { get; set; }
        /// <summary>
        /// This is a public field rather than a property; it is serialized as one byte after the
        /// chunk list.
        /// </summary>
        public Boolean ForceRelay;

        protected override ushort ObjectVersion
        {
            get { return 3; }
        }

        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.RestoreTheseRequest; }
        }

        public RestoreTheseContents(Guid senderName, Guid sourceMachine, ChunkDescriptionList includeList, int restoreRequestID, Boolean forceRelay)
            : base(senderName, sourceMachine, restoreRequestID)
        {
            IncludeChunkList = includeList;
            ForceRelay = forceRelay;
        }

        public RestoreTheseContents() { }

        protected override void InitializeSubContents(BinaryReader reader)
        {
            IncludeChunkList = new ChunkDescriptionList(reader);

            // Data at version 3 carries the flag byte after the chunk list. For FileVersion 1 or 2
            // no byte is read and ForceRelay falls back to false.
            if (FileVersion > 2)
                ForceRelay = reader.ReadBoolean();
            else
                ForceRelay = false;
        }

        protected override void WriteSubContents(BinaryWriter writer)
        {           
            IncludeChunkList.WriteData(writer);
            // Always written, which matches the ObjectVersion of 3.
            writer.Write(ForceRelay);
        }
    }
}
