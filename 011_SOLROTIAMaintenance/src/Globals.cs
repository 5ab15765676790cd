using SOLROTIA.Common;
using System;
using SOLROTIA.Common.Computer;
using SOLROTIA.Storage;
using SOLROTIA.Database;
using SOLROTIA.Config;
using SOLROTIA.Database.Record;
using SOLROTIA.Common.Drive;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.P2P;

namespace SOLROTIA.Maintenance
{
    public sealed class Globals {
        //Some minimun timespans to be used for ScheduledTasks
        public static readonly TimeSpan JobStatUploadInterval = new TimeSpan(1,0,0,0); //Once a day
        /// <summary>
        /// Five days between RSV requests.
        /// </summary>
        public static readonly TimeSpan RSVRequestInterval = new TimeSpan(5,0,0,0); //Once every 5 days
        /// <summary>
        /// Twenty minutes without a machine list counts as a timeout.
        /// </summary>
        public static readonly TimeSpan RSVTimeOutInterval = new TimeSpan(0,20,0); //If we don't have a machine list in 20 mins, throw a flare
        /// <summary>
        /// Hourly checks of storage targets.
        /// </summary>
        public static readonly TimeSpan VerifyStorageTargetsInterval = new TimeSpan(1,0,0); //1 Hr
        public static readonly TimeSpan FileDecayInterval = new TimeSpan(1, 0, 0, 0);
        public static readonly TimeSpan ProfileUpdateInterval = new TimeSpan(1, 0, 0); //1 Hr
        /// <summary>
        /// Counted in missed hourly checks: 240 misses at one hour each is 10 days before the
        /// machine is out of compliance.
        /// </summary>
        public const int VerifyStorageTargetsMissedThreshold = 240; //if we miss 240 aka 10 days, its says we are out of compliance 
    }
}
