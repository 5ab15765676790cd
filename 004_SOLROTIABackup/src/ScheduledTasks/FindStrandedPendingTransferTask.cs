/*
 * Every 90 minutes, finds client source files stuck in a pending-transfer state and marks them
 * complete using their reliability ratings. If the outgoing drop box query reports no box for this
 * machine under either the jacket or the sent-jacket pattern, every DataPending or
 * RepairDataPending file dated before the run start is treated as stranded. Otherwise only
 * RepairDataPending files older than three days are handled. Stranded items are logged as warnings
 * before the update. The last check time is kept only in memory and starts at the calendar's
 * earliest date, so the first check is due as soon as the task is created.
 */
using System;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Database.Frags.ReliabilityRating;
using SOLROTIA.Logging;
using SOLROTIA.Shared;

namespace SOLROTIA.Backup.ScheduledTasks
{
    public class FindStrandedPendingTransferTask : ScheduledTask
    {
        public override string Name
        {
            get { return "FindStrandedPendingTransferTask"; }
        }

        /// <summary>
        /// One hour and thirty minutes.
        /// </summary>
        public static readonly TimeSpan PendingTransferCheckInterval = new TimeSpan(1, 30, 0); // 1:30

        /// <summary>
        /// Starts at the earliest date so the first run is due at once; it is not persisted across
        /// restarts.
        /// </summary>
        private DateTime LastPendingTransferCheck = System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;

        public FindStrandedPendingTransferTask(OperationCanceller oc) : base(oc) { }

        public override DateTime GetNextRun()
        {
            return LastPendingTransferCheck.Add(PendingTransferCheckInterval);
        }

        public override bool Run()
        {
            int erasureCount = ErasureCodeCounts.MaxFragsPossible;
            DateTime pendingTransferCheckTime = DateTime.Now;

            // A null result counts like a found drop box: it skips the second query and leads to
            // the three-day branch below.
            bool? hasDropBox = OutgoingDropBoxList.Contains(erasureCount, Config.CurrentConfig.Instance.MachineStorageName, "*.Jacket", Canceller);
            if (hasDropBox.HasValue && !hasDropBox.Value)
            {
                // Asked only when the first pattern matched no box.
                hasDropBox = OutgoingDropBoxList.Contains(erasureCount, Config.CurrentConfig.Instance.MachineStorageName, "*.Jacket.Sent", Canceller);
            }

            if (hasDropBox.HasValue && !hasDropBox.Value)
            {
                // The run's start time is the cutoff, so only files dated before this check began
                // qualify.
                var pendingTransferIds = ClientSourceFilesList.GetByProcessStateAndDateBefore(ProcessState.DataPending, pendingTransferCheckTime, Canceller);
                if (pendingTransferIds.Any())
                {
                    // Builds a separator-terminated list; two IDs give "id1, id2, ".
                    string strandedGuids = "";
                    foreach (Guid guid in pendingTransferIds)
                    {
                        strandedGuids += guid.ToString() + ", ";
                    }
                    LANVADEXLogger.Warn(LogKey.BackupMonitor, "Found stranded files pending transfer. GUIDs: " + strandedGuids);

                    // Ratings are looked up for the stranded IDs, and the completion update uses
                    // those ratings.
                    var ratings = ReliabilityRatingHelper.SelectRatings(pendingTransferIds, Canceller);
                    ClientSourceFile.UpdateToCompleteAfterTransferred(ratings, Canceller);
                }

                // Same cutoff for files pending a repair transfer; this log lists storage names
                // with ratings instead of GUIDs.
                pendingTransferIds = ClientSourceFilesList.GetByProcessStateAndDateBefore(ProcessState.RepairDataPending, pendingTransferCheckTime, Canceller);
                if (pendingTransferIds.Any())
                {
                    var ratings = ReliabilityRatingHelper.SelectRatings(pendingTransferIds, Canceller);
                    string strandedGuids = "";
                    foreach (var rating in ratings)
                    {
                        strandedGuids += rating.StorageName + " " + rating.ReliabilityRating + ", ";
                    }
                    LANVADEXLogger.Warn(LogKey.BackupMonitor, "Found stranded files pending repair transfer. " + strandedGuids);

                    ClientSourceFile.UpdateToCompleteAfterTransferred(ratings, Canceller);
                }
            }
            else // Process pending transfers older than three days
            {
                // Example: a run at noon on the 10th uses a cutoff of noon on the 7th.
                DateTime checkTime = DateTime.Now.AddDays(-3);
                var pendingTransferIds = ClientSourceFilesList.GetByProcessStateAndDateBefore(ProcessState.RepairDataPending, checkTime, Canceller);
                if (pendingTransferIds.Any())
                {
                    var ratings = ReliabilityRatingHelper.SelectRatings(pendingTransferIds, Canceller);
                    string strandedGuids = "";
                    foreach (var rating in ratings)
                    {
                        strandedGuids += rating.StorageName + " " + rating.ReliabilityRating + ", ";
                    }
                    LANVADEXLogger.Warn(LogKey.BackupMonitor, "Found stranded files pending repair transfer. " + strandedGuids);

                    ClientSourceFile.UpdateToCompleteAfterTransferred(ratings, Canceller);
                }
            }

            // Set whether or not anything was found, and Run always returns true, so the next
            // check is 90 minutes from here.
            LastPendingTransferCheck = DateTime.Now;
            return true;
        }
    }
}
