using SOLROTIA.Common;
using SOLROTIA.Database;
using SOLROTIA.Shared;

namespace SOLROTIA.Maintenance.DatabaseRecovery.SourcedFrags
{
    /// <summary>
    /// Contains an object to record RSV status over the course of a rebuild source frags database.  Useful for reporting and monitoring the progress of an RSV operation.
    /// </summary>
    class RSVStatus
    {
        /// <summary>
        /// These are plain counters. Nothing here keeps them consistent with one another.
        /// </summary>
        public int TotalPeers { get; set; }
        public int ContactedPeers { get; set; }
        public int CompletedPeers { get; set; }
    }
}
