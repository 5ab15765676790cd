using System;

namespace SOLROTIA.Backup
{
    /// <summary>
    /// Class that holds static constants and variables used by the Backup Engine
    /// </summary>
    public sealed class Globals
    {
        //stats settings
        public static readonly TimeSpan UploadTransferStatsInterval = new TimeSpan(1, 0, 0);   //1 hour

        //Drop Box Delegator settings
        public static readonly TimeSpan SmallDropBoxTimeout = new TimeSpan(0, 0, 45);
        public static readonly TimeSpan LargeDropBoxTimeout = new TimeSpan(0, 3, 0);

        //Timing for Source File and Storage Machines Reconcile
        public static readonly TimeSpan SourceFileReconcileLargeInterval = new TimeSpan(2, 0, 0);   // 2 hours
        public static readonly TimeSpan SourceFileReconcileSmallInterval = new TimeSpan(0, 30, 0);  // 30 minutes

        /// <summary>
        /// 62 hours.
        /// </summary>
        public static readonly TimeSpan StorageMachineReconcileInterval = new TimeSpan(62, 0, 0);    // 2 days + 14 hours
        public static readonly TimeSpan StorageMachineUpdateInterval = new TimeSpan(1, 0, 0);        // 1 hour

        public const int ReliablityRatingRepairThreshold = 67; //67 is size of 3 of 5 fragments - good for a single container failure

        //>= 100% is required for 100% probability of file recovery
        //determined by erasure code settings on server
        public const int ReliablityRatingMinThreshold = 100;

        //maximum number of backupset monitors
        public const int ScannerCacheSize = 200;

        /// <summary>
        /// 5 GiB: 5 x 1024^3 bytes.
        /// </summary>
        public const long MaxFileSizeForBackup = 5368709120; //5GB

        //the number of days a file can be unavailable before moving to failed access
        public static readonly int UnavailableFilesLimitDays = 30;

        //determines the minimum number of frags needed for recovery
        public static int GetMinFragsNeeded(int sourceCount, int erasureCount)
        {
            // Any sourceCount fragments suffice; for example 3 source and 2 erasure gives 3.
            return sourceCount;
        }
    }
}
