/*
 * Uploads source-file changes to the server on a schedule keyed to a persisted time of the last
 * successful upload. GetNextRun adds a short interval while the backup database is under a day old
 * and a long one after that. Run sends the changes between that time and now, then the latest
 * status, and moves the stored time forward only if both uploads succeed and no cancellation is
 * pending.
 */
using System;
using System.Globalization;
using SOLROTIA.Backup.ProtectedFilesReconcile;
using SOLROTIA.Common.PersistedStore;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup.BookkeepingTasks
{
    public class UpdateServerSourceFilesTask : ScheduledTask
    {
        public override string Name
        {
            get { return "UpdateServerSourceFilesTask"; }
        }

        private readonly ServerSourceFilesUpdater ssfUpdater;

        public UpdateServerSourceFilesTask(OperationCanceller oc) : base(oc)
        {
            ssfUpdater = new ServerSourceFilesUpdater(oc);
        }

        public override DateTime GetNextRun()
        {
            DateTime next = CurrentStore.Instance.LastSourceFileUpload;
            // MinValue means no upload has been recorded; the calendar's earliest supported date
            // is used instead, which puts the next run far in the past.
            if (next == DateTime.MinValue)
                next = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
            // Example: database created yesterday at 10:00 and now is 09:00 today, so created plus
            // one day is still later than now and the 30-minute interval applies; from 10:00 on,
            // the 2-hour interval applies.
            if (BackupDatabase.GetDatabaseCreated().AddDays(1) > DateTime.Now)
                return next.Add(Globals.SourceFileReconcileSmallInterval);
            else
                return next.Add(Globals.SourceFileReconcileLargeInterval);
        }

        public override bool Run()
        {
            if (IsCancellationPending)
                return false;

            // Taken before uploading, so changes made while the upload runs fall into the next
            // window instead of being skipped.
            DateTime now = DateTime.Now;
            // The && short-circuits, so the status upload happens only after the change upload
            // succeeds.
            if (ssfUpdater.UploadRecentChanges(CurrentStore.Instance.LastSourceFileUpload, now) &&
                ServerSourceFilesUpdater.UploadLatestStatus(Canceller))
            {
                LANVADEXLogger.Debug(LogKey.UpdateServerSourceFilesTask, "Uploaded Source File changes.");
                // A cancelled run leaves the stored time alone, so the same window is sent again
                // on the next run.
                if (!IsCancellationPending)
                {
                    CurrentStore.Instance.LastSourceFileUpload = now;
                    return true;
                }
            }
            return false;
        }
    }
}
