/*
 * Peer-to-peer traffic counters stored as a VersionedPersistedObject at object version 3. Writing
 * always emits all sixteen int32 fields in the version-3 layout. Reading checks FileVersion:
 * version 1 data holds the first seven fields, version 2 adds eight per-category KB counts, and
 * version 3 adds SendingBRKBS. Fields missing from older data keep their current values, which are
 * zero on a new object. ToString gives a one-line summary with short labels for logs.
 */
using System.IO;

using SOLROTIA.IO;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.Stats {
    public class P2PStatsDTO : VersionedPersistedObject {
        public int SuccessfulConn;
        public int FailedConn;
        public int SuccessfulSend;
        public int FailedSend;
        public int KBytesSent;
        public int KBytesRecved;
        /// <summary>
        /// Stored with the first seven fields but left out of ToString.
        /// </summary>
        public int bytesRelayed;

        public int MsgSentKB;
        public int MsgRecvedKB;
        public int TransferSentKB;
        public int TransferRecvedKB;
        public int RestoreSentKB;
        public int RestoreRecvedKB;
        public int MiscSentKB;
        public int MiscRecvedKB;

        /// <summary>
        /// Read only when FileVersion is 3 or more, and also left out of ToString.
        /// </summary>
        public int SendingBRKBS;
        #region computer sciency things

        public override string ToString()
        {
            // The labels "ms" and "mr" each appear twice: first for message KB, then for misc KB.
            return "p2pstat sc " + SuccessfulConn + " fc " + FailedConn + " ss " +  SuccessfulSend
                + " fs " + FailedSend + " bs " + KBytesSent + " kr " + KBytesRecved
                + " ms " + MsgSentKB + " mr " + MsgRecvedKB + " ts " + TransferSentKB + " tr " + TransferRecvedKB
                + " rs " + RestoreSentKB + " rr " + RestoreRecvedKB + " ms " + MiscSentKB + " mr " + MiscRecvedKB;
        }

        #endregion

        #region VersionedPersistedObject Members

        protected override ushort ObjectVersion {
            // Version 3 matches the three read layouts below; a new field goes at the end, under a
            // new FileVersion check, so older files still read.
            get { return 3; }
        }

        #endregion

        protected override void InternalInitialize(BinaryReader reader) {
            SuccessfulConn = reader.ReadInt32();
            FailedConn = reader.ReadInt32();
            SuccessfulSend = reader.ReadInt32();
            FailedSend = reader.ReadInt32();
            KBytesSent = reader.ReadInt32();
            KBytesRecved = reader.ReadInt32();
            bytesRelayed = reader.ReadInt32();
            // Version 2 and later carry the eight per-category KB counters.
            if (this.FileVersion > 1)
            {
                MsgSentKB = reader.ReadInt32();
                MsgRecvedKB = reader.ReadInt32();
                TransferSentKB = reader.ReadInt32();
                TransferRecvedKB = reader.ReadInt32();
                RestoreSentKB = reader.ReadInt32();
                RestoreRecvedKB = reader.ReadInt32();
                MiscSentKB = reader.ReadInt32();
                MiscRecvedKB = reader.ReadInt32();
            }
            if (this.FileVersion > 2)
            {
                SendingBRKBS = reader.ReadInt32();
            }
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            // The order must match InternalInitialize exactly; this always writes the newest
            // layout.
            writer.Write(SuccessfulConn);
            writer.Write(FailedConn);
            writer.Write(SuccessfulSend);
            writer.Write(FailedSend);
            writer.Write(KBytesSent);
            writer.Write(KBytesRecved);
            writer.Write(bytesRelayed);
            writer.Write(MsgSentKB);
            writer.Write(MsgRecvedKB);
            writer.Write(TransferSentKB);
            writer.Write(TransferRecvedKB);
            writer.Write(RestoreSentKB);
            writer.Write(RestoreRecvedKB);
            writer.Write(MiscSentKB);
            writer.Write(MiscRecvedKB);
            writer.Write(SendingBRKBS);
        }

        
    }
}
