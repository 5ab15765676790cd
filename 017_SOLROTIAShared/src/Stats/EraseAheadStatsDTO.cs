/*
 * Erase statistics stored as a VersionedPersistedObject at object version 1: a date and four
 * 64-bit counts, written in a fixed order that InternalInitialize reads back. SaveStatsToDisk
 * stores each snapshot under a new random GUID file name, so repeated saves go to separate files.
 */
using System;
using System.IO;

using SOLROTIA.IO;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.Stats {
    public class EraseAheadStatsDTO : VersionedPersistedObject {
        public EraseAheadStatsDTO(string fullPath) : base(fullPath) { }
        public EraseAheadStatsDTO() : base() { }

        public DateTime ErasedDate { get; set; }
        public long ByteErased { get; set; }
        public long RealFree { get; set; }
        public long ModifiedFree { get; set; }
        public long Capacity { get; set; }

        protected override ushort ObjectVersion {
            get { return 1; }
        }

        protected override void InternalInitialize(BinaryReader reader) {
            // ToBinary and FromBinary carry the DateTimeKind along with the ticks, so the kind
            // survives the round trip.
            ErasedDate = DateTime.FromBinary(reader.ReadInt64());
            ByteErased = reader.ReadInt64();
            RealFree = reader.ReadInt64();
            ModifiedFree = reader.ReadInt64();
            Capacity = reader.ReadInt64();
        }

        protected override void WriteInternalData(BinaryWriter writer) {
            writer.Write(ErasedDate.ToBinary());
            writer.Write(ByteErased);
            writer.Write(RealFree);
            writer.Write(ModifiedFree);
            writer.Write(Capacity);
        }

        public void SaveStatsToDisk(string directory) {
            // The .EraseAheadStats extension marks these files, and the combined path goes to the
            // base SaveToDisk.
            base.SaveToDisk(SOLROTIA.IO.Path.Combine(directory, Guid.NewGuid().ToString() + ".EraseAheadStats"));
        }
    }
}
