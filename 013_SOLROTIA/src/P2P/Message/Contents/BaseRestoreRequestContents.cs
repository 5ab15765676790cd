/*
 * Shared base for restore request messages. It serializes the source machine GUID and the request
 * ID, then hands the rest of the stream to a subclass. Reading and writing use the same order, so
 * a subclass must read exactly what it writes.
 */
using System;
using System.IO;
using SOLROTIA.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public abstract class BaseRestoreRequestContents : P2PMessageContents
    {
        public Guid SourceMachineName { get; private set; }
        public int RestoreRequestID { get; private set; }

        public BaseRestoreRequestContents(Guid senderName, Guid sourceMachineName, int restoreRequestID)
            : base(senderName)
        {
            SourceMachineName = sourceMachineName;
            RestoreRequestID = restoreRequestID;
        }
        public BaseRestoreRequestContents()
        {
        }

        protected abstract void InitializeSubContents(BinaryReader reader);
        protected abstract void WriteSubContents(BinaryWriter writer);

        protected override void InitializeContents(BinaryReader reader)
        {
            // Reads back the 16 bytes that ToByteArray produced in WriteContents; the field order
            // here must mirror WriteContents.
            SourceMachineName = new Guid(reader.ReadBytes(16));
            RestoreRequestID = reader.ReadInt32();
            // The subclass reads its part only after both header fields, matching the order of the
            // writes.
            InitializeSubContents(reader);
        }

        protected override void WriteContents(BinaryWriter writer)
        {
            writer.Write(SourceMachineName.ToByteArray());
            writer.Write(RestoreRequestID);
            WriteSubContents(writer);
        }
    }
}
