/*
 * Bit-flag filter placed in front of LANVADEXLogger for P2P code. One static flag set is shared by
 * all instances and static calls, and a message is logged under LogKey.ArchiveateP2P only when its
 * flag shares a bit with that set. Instances add a connection ID suffix to what they log. The
 * nested classes, P2PLogFilter and P2PLogKeys give other names to the same flags and log keys.
 */
using SOLROTIA.Logging;

namespace SOLROTIA.P2P
{
    public class P2PLogger
    {
        public const int UDTLogSender = 1;
        public const int UDTLogReceiver = 2;
        public const int UDTLogCC = 4;
        public const int UDTLogBuffer = 8;
        public const int UDTLogPackets = 16;
        public const int UDTLogSession= 32;
        public const int UDTEssential = 64;
        public const int SRSConnectionLog = 4096;
        public const int RemotePeerLog = 8192;
        public const int RemotePeerEntryLog = 16384;
        public const int BWTestingLog = 0x80000;
        public const int NDLog = 0x100000;

        /// <summary>Flag names the UDT classes log under.</summary>
        public static class LogLevel
        {
            public const int LEVEL_1 = UDTLogSender;
            public const int LEVEL_2 = UDTLogReceiver;
            public const int LEVEL_8 = UDTLogBuffer;
            public const int VERBOSE = UDTLogCC;
        }

        static int logFlags;

        /// <summary>
        /// The default suffix is "()", while SetConnectionID adds a leading space; for example,
        /// "abc" gives " (abc)".
        /// </summary>
        string connectionID = "()";
        public void SetConnectionID(string connID)
        {
            connectionID = " (" + connID + ")";
        }

        static P2PLogger()
        {            
        }

        public static void SetFlags(int flags)
        {
            logFlags = flags;            
        }

        public static void SetDebugFlags(int flags)
        {
            // Unlike SetFlags, this widens the caller's flags. The added values are distinct bits,
            // so their sum 4096+8192+16384+64 = 28736 equals their OR.
            logFlags = flags;
            // add local peer logging
            logFlags |= SRSConnectionLog + RemotePeerLog + RemotePeerEntryLog + UDTEssential;
        }

        public static int GetFlags()
        {
            return logFlags;
        }

        public void DebugLog(int flag, string log)
        {
            // A flag with several bits passes if any one of them is enabled; for example, flags 64
            // allow UDTEssential but not NDLog (0x100000).
            if ((logFlags & flag) != 0)
            {
                LANVADEXLogger.Debug(LogKey.ArchiveateP2P, log + connectionID);
            }
        }

        public void EntryLog(int flag, params object[] entries)
        {
            if ((logFlags & flag) != 0)
            {
                string s = "";
                // Entries are joined by their ToString text, with a space after each one,
                // including the last.
                foreach (object p in entries)
                    s += p.ToString() + " ";

                LANVADEXLogger.Debug(LogKey.ArchiveateP2P, s + connectionID);
            }
        }

        public static void StaticDebugLog(int flag, string log)
        {
            if ((logFlags & flag) != 0)
            {
                LANVADEXLogger.Debug(LogKey.ArchiveateP2P, log);
            }
        }
    }

    /// <summary>Flag names the signalling connection and RemotePeer log under.</summary>
    public static class P2PLogFilter
    {
        public const int FILTER_SRConnection = P2PLogger.SRSConnectionLog;
        public const int FILTER_RemotePeer = P2PLogger.RemotePeerEntryLog;
    }
}

namespace SOLROTIA.Logging
{
    /// <summary>Log keys of the P2P connection and bandwidth test.</summary>
    public static class P2PLogKeys
    {
        public const LogKey BWTesting = LogKey.BT;
        public const LogKey P2PConnection = LogKey.P2P;
    }
}
