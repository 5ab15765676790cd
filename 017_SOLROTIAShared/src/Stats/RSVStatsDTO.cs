/*
 * Reconciliation counters stored as a VersionedPersistedObject at object version 4, with eight
 * int32 fields. The writer always emits all eight. The reader adds fields by FileVersion: the four
 * base counts, DuplicateRecords from version 2, the two totals from version 3 and StrandedRecords
 * from version 4. Fields missing from older data keep their current values. ShouldUpload reports
 * whether any machine was reconciled.
 */
using System.IO;

using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.Stats {
    public class RSVStatsDTO : VersionedPersistedObject {

        #region Properties

        public int MachinesReconciled {get; set;}
        public int MachinesWithExactMatch {get; set;}
        public int RecordsDeleted {get; set;}
        public int RecordsAdded {get; set;}
        public int DuplicateRecords { get; set; }
        public int TotalReconciledExpected { get; set; }
        public int TotalReconciledActual { get; set; }
        public int StrandedRecords { get; set; }
        #endregion

        #region VersionedPersistedObject Members

        protected override ushort ObjectVersion {
            get { return 4; }
        }

        #endregion

        #region VersionedPersistedObject InternalInitialize

        protected override void InternalInitialize(BinaryReader reader) {
            MachinesReconciled = reader.ReadInt32();
            MachinesWithExactMatch = reader.ReadInt32();
            RecordsDeleted = reader.ReadInt32();
            RecordsAdded = reader.ReadInt32();
            // Version 1 data stops after the four base counts.
            if (FileVersion > 1) {
                DuplicateRecords = reader.ReadInt32();
            }
            if (FileVersion > 2) {
                TotalReconciledExpected = reader.ReadInt32();
                TotalReconciledActual = reader.ReadInt32();
            }
            if (FileVersion > 3) {
                StrandedRecords = reader.ReadInt32();
            } 
        }
        #endregion

        #region VersionedPersistedObject WriteInternalData

        /// <summary>
        /// The same order InternalInitialize reads for version 4 or later.
        /// </summary>
        protected override void WriteInternalData(BinaryWriter writer) {
            writer.Write(MachinesReconciled);
            writer.Write(MachinesWithExactMatch);
            writer.Write(RecordsDeleted);
            writer.Write(RecordsAdded);
            writer.Write(DuplicateRecords);
            writer.Write(TotalReconciledExpected);
            writer.Write(TotalReconciledActual);
            writer.Write(StrandedRecords);
        }

        #endregion

        public bool ShouldUpload
        {
            get
            {
                // Zero or a negative count means nothing to upload; the other counters are not
                // consulted.
                return MachinesReconciled > 0;
            }
        }
    }
}
