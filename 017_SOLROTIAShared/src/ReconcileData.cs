/*
 * Persists a source file GUID and a file state ID as a VersionedPersistedObject at object version
 * 1; the body is the 16-byte GUID, then an int32, read in the order written.
 */
using System;
using System.IO;

using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared {
    public class ReconcileData : VersionedPersistedObject {
        public Guid SourceFileGuid { get; set; }
        public int FileStateID { get; set; }

        protected override ushort ObjectVersion {
            get { return 1; }
        }

        protected override void InternalInitialize(BinaryReader reader) {
            // A short read gives fewer than 16 bytes, and the Guid constructor rejects that.
            SourceFileGuid = new Guid(reader.ReadBytes(16));
            FileStateID = reader.ReadInt32();
        }

        protected override void WriteInternalData(BinaryWriter writer) {
            writer.Write(SourceFileGuid.ToByteArray());
            writer.Write(FileStateID);
        }
    }
}
