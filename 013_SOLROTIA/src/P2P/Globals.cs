using System;

namespace SOLROTIA.P2P
{
    public sealed class Globals
    {
        public Globals() { }

        public const string SRSAddress = "srs.peerservice.example";
        public const string STUNAddress = "stun1.peerservice.example";
        public const string TURNAddress = "relay.peerservice.example";

        /// <summary>
        /// The app setting P2PServerHost, when present, stands for all the P2P servers' host
        /// names (e.g. "localhost" for the stand-ins in stubs/P2PServers).
        /// </summary>
        public static string ServerHost(string name)
        {
            // A present P2PServerHost setting replaces every name passed in; without it the name
            // comes back unchanged.
            return System.Configuration.ConfigurationManager.AppSettings["P2PServerHost"] ?? name;
        }

        public const int SRSPort = 1317;
        public const int NDServerPort = 1318;
        public const int RelayServerPort = 1320;

        /// <summary>
        /// The keep alive interval. Messages sent to SP every X milliseconds.
        /// </summary>
        public const int KeepAliveInterval = 30000;

        // 1,800,000 = 30 min
        public const int StatsUploadIntervalIntValue = 1800000;
        /// <summary>
        /// Days, hours, minutes, seconds, milliseconds: this is 1 hour 10 minutes.
        /// </summary>
        public static TimeSpan StatTimeout = new TimeSpan(0, 1, 10, 0, 0);
        /// <summary>
        /// 3 hours, which is separate from the 30 minutes in StatsUploadIntervalIntValue.
        /// </summary>
        public static TimeSpan StatsUploadInterval = new TimeSpan(0, 3, 0, 0, 0);

        public const int HeartbeatInterval = 60000;
        public const int DebugTimerInterval = 60000;

        // each package is 10MB at most
        public const int MaxPackageSize = 10485760;

        //Bandwidth tests p2p peer numbers.
        public const int BWTestPeerNumbers = 30;
        public const int MinimumBWTestPeerNumbers = 10;
    }
}
