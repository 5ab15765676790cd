/*
 * Yields file records to back up in priority order, read from the database in batches by four
 * queries: fully decayed files, pending files between 512 KiB and 100 MiB, all pending files, then
 * partially decayed files. BackupStrategistList repeats passes over GetNextList until a pass
 * yields nothing, the instance is cancelled or the engine's feature status stops allowing backup
 * maintenance. Each batch helper restarts a twenty-minute window held in static fields shared by
 * every instance. Later stages are skipped once that window runs out, so a slow consumer sends the
 * next pass back to the decayed files first.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Logging;
using SOLROTIA.Shared;

namespace SOLROTIA.Backup.Strategy
{
    public class BackupStrategist : CancellableObject
    {
        /// <summary>
        /// The time span to use to reset the cache
        /// </summary>
        private static TimeSpan CacheExpiration = new TimeSpan(hours: 0, minutes: 20, seconds: 0);
        /// <summary>
        /// The start time of the cache expiration
        /// </summary>
        private static DateTime CacheStartTime = DateTime.Now;
        /// <summary>
        /// Row limit applied to each query, so one database call returns at most 1000 records and
        /// the batch helpers select again for more.
        /// </summary>
        private const int CacheSize = 1000;


        /// <summary>
        /// We don't want to calculate usage every time we access a file
        /// so we'll let it grow up to 100MB to start figuring out if we need to 
        /// refresh the feature status
        /// </summary>
        private const int RefreshFeatureStatusSize = 104857600; //100 MB
        /// <summary>
        /// Both bounds are exclusive in the query, so a file of exactly 524288 or exactly 104857600
        /// bytes is left to the general pending stage.
        /// </summary>
        private const int FastBackupSizeBytesMin = 524288; //512 * 1024
        private const int FastBackupSizeBytesMax = 104857600; //100 * (1024 * 1024)

        public BackupStrategist(SOLROTIA.Common.Threading.OperationCanceller oc)
            : base(oc)
        {
        }

        public ClientSourceFile GetInteruptedFile()
        {
            return ClientSourceFilesList.GetInteruptedFile();
        }

        /// <summary>
        /// Found is reset at the start of each pass and set only when an item is yielded, so a pass
        /// that returns no rows ends the outer loop; since enumeration is lazy, the consumer's pace
        /// decides when these checks run.
        /// </summary>
        public IEnumerable<ClientSourceFile> BackupStrategistList()
        {
            bool found = false;
            do
            {
                found = false;
                foreach (ClientSourceFile csf in GetNextList())
                {
                    if (this.IsCancellationPending)
                        break;
                    // Feature status is read from the shared engine state on every item, so a
                    // change made elsewhere, including the refresh in GetFilesPendingBackup, stops
                    // enumeration at the next item.
                    if (!EngineState.Instance.CurrentFeatureStatus.MaintainBackup)
                    {
                        LANVADEXLogger.Debug(LogKey.BackupStrategist, "StoppingMaintainBackup since we have reached a limit or an expired account.");
                        found = false;
                        break;
                    }
                    found = true;
                    yield return csf;
                }
            } while (found);
        }

        /// <summary>
        /// The first stage always runs; each later one runs only if not cancelled and the window
        /// restarted by the previous stage is still open. For example, if the decayed stage starts
        /// at 10:00 and its consumer is still busy at 10:25, the remaining three stages are
        /// skipped.
        /// </summary>
        private IEnumerable<ClientSourceFile> GetNextList()
        {
            foreach (ClientSourceFile file in GetDecayedFiles(FullyDecayedFilesQuery(), this.Canceller))
            {
                yield return file;
            }
            if (!this.IsCancellationPending && !IsCacheExpired() && EngineState.Instance.CurrentFeatureStatus.BackupNewFiles)
            {
                foreach (ClientSourceFile file in GetFilesPendingBackup(FastestPendingFilesQuery(), this.Canceller))
                {
                    yield return file;
                }
            }
            if (!this.IsCancellationPending && !IsCacheExpired() && EngineState.Instance.CurrentFeatureStatus.BackupNewFiles)
            {
                foreach (ClientSourceFile file in GetFilesPendingBackup(PendingFilesQuery(), this.Canceller))
                {
                    yield return file;
                }
            }
            // This stage does not depend on BackupNewFiles, so it can still run when new-file
            // backup is stopped.
            if (!this.IsCancellationPending && !IsCacheExpired())
            {
                foreach (ClientSourceFile file in GetDecayedFiles(PartiallyDecayedFilesQuery(), this.Canceller))
                {
                    yield return file;
                }
            }
            yield break;
        }



        /// <summary>
        /// Determine whether or not the cache has expired.
        /// </summary>
        /// <returns>Returns true if the cache has expired and false otherwise.</returns>
        private static bool IsCacheExpired()
        {
            // Example: with the window restarted at 10:00, this returns false at 10:19 and true
            // from just after 10:20.
            return CacheStartTime.Add(CacheExpiration) < DateTime.Now;
        }


        /// <summary>
        /// Gets a sub list of the List Member's List of ClientSourceFiles pending backup.
        /// No more than 1000 to save memory
        /// </summary>
        private static IEnumerable<ClientSourceFile> GetFilesPendingBackup(string query, OperationCanceller canceller)
        {
            // Runs on the first MoveNext, not when the method is called, so the window starts when
            // the consumer begins reading this stage.
            CacheStartTime = DateTime.Now;
            bool stop = false;

            // Selects batch after batch with the same query while the last batch yielded at least
            // one record and the window is open, so progress depends on processed rows no longer
            // matching the query.
            do
            {
                IEnumerable<ClientSourceFile> sourceFilesList = ClientSourceFilesList.SelectForBackupStrategy(query, canceller);

                stop = false;
                foreach (ClientSourceFile csf in sourceFilesList)
                {
                    // On an account bound by a size limit, files above 104857600 bytes trigger a
                    // recompute of features before the check below; a 150 MiB file does, a 50 MiB
                    // file does not.
                    if (csf.SizeBytes > RefreshFeatureStatusSize && AccountStatusRuleEngine.IsBoundBySizeLimit(AccountStatusCache.CachedStatus))
                    {
                        EngineState.Instance.CurrentFeatureStatus = AccountStatusRuleEngine.GetFeatures(AccountStatusCache.CachedStatus, canceller);
                    }

                    if (IsCacheExpired())
                        break;
                    // Ends the whole stage, not only this batch, because stop stays false and the
                    // do loop exits.
                    if (!EngineState.Instance.CurrentFeatureStatus.BackupNewFiles)
                    {
                        LANVADEXLogger.Debug(LogKey.BackupStrategist, "Stopping backup of new files since we have reached a limit or an expired account.");
                        stop = false;
                        break;
                    }
                    stop = true;
                    yield return csf;
                }
            } while (stop && !IsCacheExpired());


            yield break;
        }
        private static IEnumerable<ClientSourceFile> GetDecayedFiles(string query, OperationCanceller canceller)
        {
            // Same batching and window reset as GetFilesPendingBackup, without the size-triggered
            // refresh or the BackupNewFiles check.
            CacheStartTime = DateTime.Now;
            bool stop = false;

            do
            {
                IEnumerable<ClientSourceFile> sourceFilesList = ClientSourceFilesList.SelectForBackupStrategy(query, canceller);

                stop = false;
                foreach (ClientSourceFile csf in sourceFilesList)
                {
                    if (IsCacheExpired())
                        break;
                    stop = true;
                    yield return csf;
                }
            } while (stop && !IsCacheExpired());


            yield break;
        }

        private static string FullyDecayedFilesQuery()
        {
            string query = string.Format
            (@"{0} {1} WHERE DecayRating < 0 AND FileStateID = {2}  AND (ProcessStateID IN ( {3}, {4} ))  order by pfr.ID LIMIT {5}",
            ClientSourceFilesList.BasePFRSelectStatement,
             " FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId ",
             1,
             6,
             3,
             CacheSize);

            return query;
        }
        /// <summary>
        /// Matches rows in either of two process states, or in a third state last modified more
        /// than an hour ago by local time, smallest files first.
        /// </summary>
        private static string PendingFilesQuery()
        {
            string query = string.Format
            (@"{0} {1} 
WHERE (ProcessStateID IN ( {2}, {3} ) OR (ProcessStateID = {4} AND ProcessStateModifiedDate < DATETIME('now', 'localtime', '-1 hour'))) 
AND FileStateID = {5} 
order by SizeBytes LIMIT {6}",
            ClientSourceFilesList.BasePFRSelectStatement,
             " FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId ",
             1,
             4,
             5,
             1,
             CacheSize);

            return query;
        }
        /// <summary>
        /// Same conditions as PendingFilesQuery plus the size bounds, so rows still matching later
        /// are returned again by the general pending stage.
        /// </summary>
        private static string FastestPendingFilesQuery()
        {
            string query = string.Format
                (@"{0} {1} 
WHERE (ProcessStateID IN ( {2}, {3} ) OR (ProcessStateID = {4} AND ProcessStateModifiedDate < DATETIME('now', 'localtime', '-1 hour')))
AND FileStateID = {5} 
AND SizeBytes > {6}  AND SizeBytes < {7} 
order by SizeBytes LIMIT {8}",
                ClientSourceFilesList.BasePFRSelectStatement,
                 " FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId ",
                 1,
                 4,
                 5,
                 1,
                 FastBackupSizeBytesMin,
                 FastBackupSizeBytesMax,
                 CacheSize);

            return query;
        }
        /// <summary>
        /// DecayRating of 67 or less includes negative ratings, so rows from the fully decayed
        /// stage can be selected here too if still matching.
        /// </summary>
        private static string PartiallyDecayedFilesQuery()
        {
            string query = string.Format
            (@"{0} {1} WHERE DecayRating <= {2} AND (ProcessStateID IN ( {3}, {4} )) AND FileStateID = {5} order by pfr.ID LIMIT {6}",
            ClientSourceFilesList.BasePFRSelectStatement,
             " FROM ProtectedFiles pfr LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId ",
             67,
             3,
             6,
             1,
             CacheSize);

            return query;
        }
    }
}
