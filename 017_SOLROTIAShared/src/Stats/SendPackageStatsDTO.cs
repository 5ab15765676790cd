/*
 * Carries nine integer send statistics and serializes them through the VersionedPersistedObject
 * base class, which calls InternalInitialize to read and WriteInternalData to write. The two
 * methods must handle the fields in the same order, because the stream holds only raw Int32 values
 * with no names. ToString gives a readable multi-line dump, and ValidForUpload tells whether any
 * counter holds data worth sending.
 */
using System.IO;

using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.Stats
{
    /// <summary>
    /// data transfer object to transfer stats about sent packages over the network
    /// </summary>
    public class SendPackageStatsDTO : VersionedPersistedObject
    {
        public int TotalSizeKB { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        public int AvgKBpsWhileSending { get; set; }
        public int AvgKBpsEffective { get; set; }
        public int PacketsDropped { get; set; }
        public int P2PConnectionCount { get; set; }
        public int RelayConnectionCount { get; set; }
        public int TotalWorkingSizeMB { get; set;  }

        /// <summary>
        /// Version reported to the base class for this layout of nine Int32 fields.
        /// </summary>
        protected override ushort ObjectVersion => 1;

        /// <summary>
        /// Reads nine Int32 values, 36 bytes, in the order WriteInternalData writes them.
        /// PacketsDropped comes before AvgKBpsEffective here, unlike the property order, so
        /// changing the order in only one of the two methods would swap these values.
        /// </summary>
        protected override void InternalInitialize(BinaryReader reader)
        {
            TotalSizeKB = reader.ReadInt32();
            SuccessCount = reader.ReadInt32();
            FailCount = reader.ReadInt32();

            AvgKBpsWhileSending = reader.ReadInt32();
            PacketsDropped = reader.ReadInt32();
            AvgKBpsEffective = reader.ReadInt32();

            P2PConnectionCount = reader.ReadInt32();
            RelayConnectionCount = reader.ReadInt32();

            TotalWorkingSizeMB = reader.ReadInt32();
        }

        /// <summary>
        /// Field order must match InternalInitialize exactly.
        /// </summary>
        protected override void WriteInternalData(BinaryWriter writer)
        {
            writer.Write(TotalSizeKB);
            writer.Write(SuccessCount);
            writer.Write(FailCount);

            writer.Write(AvgKBpsWhileSending);
            writer.Write(PacketsDropped);
            writer.Write(AvgKBpsEffective);

            writer.Write(P2PConnectionCount);
            writer.Write(RelayConnectionCount);

            writer.Write(TotalWorkingSizeMB);
        }

        /// <summary>
        /// Builds "Name: value" lines joined by CRLF, for example "TotalSizeKB: 512".
        /// </summary>
        public override string ToString()
        {
            return string.Format("TotalSizeKB: {0}\r\nSuccessCount: {1}\r\nFailCount: {2}\r\nAvgKBpsWhileSending: {3}" +
                "\r\nAvgKBpsEffective: {4}\r\nPacketsDropped: {5}\r\nP2PConnectionCount: {6}\r\nRelayConnectionCount: {7}",
                TotalSizeKB,
                SuccessCount,
                FailCount,

                AvgKBpsWhileSending,
                AvgKBpsEffective,
                PacketsDropped,

                P2PConnectionCount,
                RelayConnectionCount);
        }

        /// <summary>
        /// True when at least one counter is above zero, for example FailCount = 1 with all others
        /// 0. All zeros or only negative values give false.
        /// </summary>
        public bool ValidForUpload()
        {
            return TotalSizeKB > 0 || SuccessCount > 0 || FailCount > 0 || AvgKBpsWhileSending > 0 || PacketsDropped > 0 ||
                AvgKBpsEffective > 0 || P2PConnectionCount > 0 || RelayConnectionCount > 0 || TotalWorkingSizeMB > 0;
        }
    }
}
