/*
 * Size and average rate of one received package, stored as a VersionedPersistedObject at object
 * version 1 with two int32 fields read in the order written. ValidForUpload needs both to be
 * positive; e.g. a 2048 KB size with a rate of 0 is rejected.
 */
using System.IO;

using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.Stats {
    public class ReceivePackageStatsDTO : VersionedPersistedObject {

        #region Properties

        /// <summary>
        /// The size in KB
        /// </summary>
        public int TotalSizeKB { get; set; }
        public int AvgKBpsWhileReceiving { get; set; }

        #endregion

        #region VersionedPersistedObject Members

        protected override ushort ObjectVersion {
            get { return 1; }
        }

        #endregion

        #region VersionedPersistedObject InternalInitialize

        protected override void InternalInitialize(BinaryReader reader) {
            TotalSizeKB = reader.ReadInt32();
            AvgKBpsWhileReceiving = reader.ReadInt32();
        }
        #endregion

        #region VersionedPersistedObject WriteInternalData

        protected override void WriteInternalData(BinaryWriter writer) {
            // Same order as InternalInitialize, size first.
            writer.Write(TotalSizeKB);
            writer.Write(AvgKBpsWhileReceiving);
        }

        #endregion

        public bool ValidForUpload() {
            return TotalSizeKB > 0 && AvgKBpsWhileReceiving > 0;
        }
    }
}
