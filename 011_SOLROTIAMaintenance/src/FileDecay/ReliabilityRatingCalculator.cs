/*
 * Recomputes reliability ratings for protected files. It reads them from a paged list and writes
 * updates in batches of up to 50 rows, pausing between batches and stopping early on cancellation.
 * RecordsCalculated gives how many rows the latest run handed to the update helper.
 */
using System.Collections.Generic;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Frags.ReliabilityRating;
using SOLROTIA.Logging;

namespace SOLROTIA.Maintenance.FileDecay
{
    public class ReliabilityRatingCalculator : CancellableObject
    {
        private const int MaxRecordsPerUpdate = 50;

        public int RecordsCalculated { get; private set; }

        public ReliabilityRatingCalculator(OperationCanceller oc) : base(oc) { }

        public void CalcDecayForAllProtectedFiles()
        {
            // Reset on each call, so the property reflects only the latest run.
            RecordsCalculated = 0;
            var batchInput = new List<RowRRDataDTO>();
            foreach (var r in PagedSourceFileIDList.GetForReliabilityRatingCalcs(3, Canceller))
            {
                batchInput.Add(r);
                // Example: 120 rows give two full batches of 50, written inside the loop. The
                // remaining 20 are written after it, and RecordsCalculated ends at 120.
                if (batchInput.Count >= MaxRecordsPerUpdate)
                {
                    LANVADEXLogger.Debug(LogKey.FileDecay, "Updating batch of ProtectedFiles for FileDecay. Last ID in Batch: " + r.StorageName.ToString());
                    ReliabilityRatingHelper.UpdateReliabilityRating(batchInput, Canceller);
                    RecordsCalculated += batchInput.Count;
                    batchInput.Clear();
                    
                    EngineState.CheckUserActivity();
                    EngineState.PerfWait(1525, "ReliabilityRatingCalculator", Canceller);

                    // Cancellation is checked only after a full batch has been written and
                    // cleared.
                    if (this.IsCancellationPending) { break; }
                }
            }

            // A cancellation skips the final partial batch, so those rows are neither written nor
            // counted.
            if (!this.IsCancellationPending && batchInput.Count > 0)
            {
                RecordsCalculated += batchInput.Count;
                ReliabilityRatingHelper.UpdateReliabilityRating(batchInput, Canceller);
            }
        }
    }
}
