/*
 * Removes frag records for source files that no longer need them, in two passes. The first pass
 * takes the frags tied to unneeded PFRs: their protected-file rows are also deleted and the
 * control server is told. The second pass takes stranded frags, which only lose their frag
 * records. Each pass gathers the affected source-file GUIDs and machine IDs, resets RSV for those
 * machines, and then deletes. The class can also replace the stored frag cleaning instructions
 * with a new set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.MaintenanceService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database.Backup.StoredFragCleaning;
using SOLROTIA.Database.Frags;
using SOLROTIA.Logging;

namespace SOLROTIA.Maintenance.FileDecay
{
    public class FragCleaner : CancellableObject
    {
        public FragCleaner(OperationCanceller oc) : base(oc) { }

        /// <summary>
        /// The PFR pass runs first. The stranded pass is skipped when cancellation was requested
        /// during the PFR pass.
        /// </summary>
        public void CleanFragsAsNeeded()
        {
            Clean(PagedFragCleaningList.GetFragsForUnneededPFRs(Canceller), true);
            if (IsCancellationPending) { return; }
            Clean(FragCleaningList.GetStrandedFrags(Canceller), false);
        }

        /// <summary>
        /// Drains the whole enumeration first, so duplicates collapse into the two sets. A source
        /// file with frags on several machines is deleted once, and each machine gets one RSV
        /// reset.
        /// </summary>
        private void Clean(IEnumerable<MachineAndFileDTO> fragsToClean, Boolean deletePFRAndNotifyServer)
        {
            HashSet<Guid> sourceFileList = new HashSet<Guid>();
            HashSet<Int32> machinesList = new HashSet<Int32>();

            int count = 0;
            foreach (MachineAndFileDTO r in fragsToClean)
            {
                // count is tested before it is incremented, so the perf wait runs before the first
                // item and then before every 250th. For 600 items it runs at items 1, 251 and 501,
                // and count ends at 600.
                if (count++ % 250 == 0) EngineState.PerfWait(383, "FragCleaner", Canceller);
                // A MachineID of -1 still adds its source file but adds no machine to reset.
                if (r.MachineID != -1) { machinesList.Add(r.MachineID); }
                sourceFileList.Add(r.SourceFileGUID);
                EngineState.CheckUserActivity();
            }

            LANVADEXLogger.Debug(LogKey.FileDecay, "Found " + count + " frags to be cleaned.");

            // RSV is reset before any records are deleted, and the call is skipped when no machine
            // IDs were gathered.
            if (machinesList.Any())
            {
                StorageMachinesHelper.ResetRSV(machinesList, Canceller);
            }

            // An empty enumeration ends here with only the log line written.
            if (sourceFileList.Any())
            {
                DeleteFragRecords(deletePFRAndNotifyServer, sourceFileList);
            }
        }

        /// <summary>
        /// Local frag records go first. With the flag set, the protected-file rows are deleted
        /// next, then the lineage table is cleaned, and last the server is asked to delete the same
        /// source files. If a local step throws, the server is never told.
        /// </summary>
        private void DeleteFragRecords(Boolean deletePFRAndNotifyServer, HashSet<Guid> sourceFileList)
        {
            if (sourceFileList.Count > 0)
            {
                SourcedFragsHelper.DeleteFragsByStorageName(sourceFileList, Canceller);
                LANVADEXLogger.Debug(LogKey.FileDecay, "Deleted frags for " + sourceFileList.Count + " source files.");

                if (deletePFRAndNotifyServer)
                {
                    ClientSourceFilesHelper.DeleteProtectedFiles(sourceFileList, Canceller);
                    LANVADEXLogger.Info(LogKey.FileDecay, "Deleted " + sourceFileList.Count + " source files.");

                    // Runs once per call, after all the listed protected files are gone.
                    ClientSourceFilesHelper.CleanLineageTable(Canceller);

                    // Authenticates with this machine's storage name and password from the current
                    // configuration, and disposes the proxy after the single call.
                    using (var client = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                    {
                        client.DeleteSourceFiles(sourceFileList.ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// Replaces every stored frag cleaning instruction with the given set. A null argument
        /// throws ArgumentNullException. An empty set returns early and leaves the existing
        /// instructions in place, because the truncate sits inside the Any check.
        /// </summary>
        public void UpdateInstructions(IEnumerable<FragCleaningInstruction> instructions)
        {
            if (instructions == null) { throw new ArgumentNullException("Instructions"); }

            LANVADEXLogger.Debug(LogKey.FileDecay, "Adding frag cleaning instructions to database.");

            if (instructions.Any())
            {
                const string query = "INSERT INTO FragCleaningInstructions (FileStateID, DaysBeforeDelete) VALUES($FileStateID, $DaysBeforeDelete)";
                // One pooled command and two pooled parameters serve every row, and only the
                // parameter values change per instruction. The command goes back to the pool in
                // the finally block even if an insert throws.
                var dbCommand = SQLiteCommandPool.Get(query);
                var dbFileStateID = SQLiteParameterPool.Get("$FileStateID", DbType.Int32);
                var dbDaysBeforeDelete = SQLiteParameterPool.Get("$DaysBeforeDelete", DbType.Int32);
                try
                {
                    dbCommand.Parameters.Add(dbFileStateID);
                    dbCommand.Parameters.Add(dbDaysBeforeDelete);

                    // Remove all existing
                    using (var frags = FragsDatabase.OpenForWrite(Canceller))
                    {
                        // The truncate uses its own write session, closed before the inserts
                        // begin. If an insert later fails, the table is left holding only the rows
                        // written so far.
                        frags.TruncateFragCleaningInstructions();
                    }
                    System.Threading.Thread.Sleep(3100);

                    // Add new ones
                    using (var frags = FragsDatabase.OpenForWrite(Canceller))
                    {
                        // instructions is enumerated again here after Any, so a lazily built
                        // sequence is produced a second time.
                        foreach (var inst in instructions)
                        {
                            dbFileStateID.Value = inst.FileStateID;
                            dbDaysBeforeDelete.Value = inst.DaysBeforeDelete;
                            frags.ExecuteNonQuery(dbCommand);
                        }
                    }
                }
                finally { SQLiteCommandPool.Free(dbCommand); }
            }
        }
    }
}
