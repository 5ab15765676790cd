using SOLROTIA.Shared.Stats;

namespace SOLROTIA.Maintenance.RSV
{
    /// <summary>
    /// Adds up what each RSV response reconciled, for the RSV stats sent to the control server.
    /// </summary>
    public static class RSVStatCollector
    {
        private static readonly object SyncRoot = new object();
        private static RSVStatsDTO stats = new RSVStatsDTO();

        public static void Update(int recordsDeleted, int recordsAdded, int duplicateRecords, int strandedRecords)
        {
            lock (SyncRoot)
            {
                stats.MachinesReconciled++;
                if (recordsDeleted == 0 && recordsAdded == 0)
                    stats.MachinesWithExactMatch++;
                stats.RecordsDeleted += recordsDeleted;
                stats.RecordsAdded += recordsAdded;
                stats.DuplicateRecords += duplicateRecords;
                stats.StrandedRecords += strandedRecords;
            }
        }

        /// <summary>
        /// The totals since the last call, for the upload.
        /// </summary>
        public static RSVStatsDTO GetStatsAndReset()
        {
            lock (SyncRoot)
            {
                RSVStatsDTO result = stats;
                stats = new RSVStatsDTO();
                return result;
            }
        }
    }
}
