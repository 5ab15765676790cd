/*
 * Defines the SQLite tables that record which fragments of each protected file sit on which
 * storage machine, plus per-file-state cleaning delays, and the helper that reads and writes those
 * fragment rows. SyncFragDescriptions is the main path: it loads the frags stored for a machine,
 * deletes the ones the machine no longer reports, and inserts the reported ones whose source file
 * is still known, using InsertOrIgnoreFragDescriptions and DeleteFragDescriptions. Writes open
 * FragsDatabase per batch or per call and reuse pooled commands and parameters. An
 * OperationCanceller is checked between rows or batches, so a long run can stop partway with
 * earlier changes kept.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database;
using System.Diagnostics;
using SOLROTIA.Database.Schema;
using SOLROTIA.Database.Record;
using SOLROTIA.Logging;
using System;
using System.Data.SQLite;
using SOLROTIA.Database.Frags.List;
using System.Linq;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Database.Frags
{
    /// <summary>
    /// One row per file state, keyed by FileStateID, holding a whole number of days in
    /// DaysBeforeDelete; no extra indices are declared.
    /// </summary>
    class FragCleaningInstructionsSchema : SchemaDefinition
    {
        #region abstract interface

        public override string ColumnDefinition
        {
            get { return "[FileStateID] INTEGER  NOT NULL PRIMARY KEY, [DaysBeforeDelete] INTEGER NOT NULL"; }
        }

        public override string TableName { get { return "FragCleaningInstructions"; } }

        public override string Columns { get { return "FileStateID, DaysBeforeDelete"; } }

        public override IEnumerable<string> CreateIndicesText { get { return new string[0]; } }

        #endregion
    }

    #region Third-stage algorithm frag description schemas.

    /// <summary>
    /// A frag row is keyed by the 36-character GUID string in Name plus its chunk and frag numbers.
    /// MachineID refers to StorageMachines.ID but is not part of the key, so a given frag can be
    /// recorded against only one machine at a time, and a second insert fails with a constraint
    /// error.
    /// </summary>
    class SourcedFragsSchema : SchemaDefinition
    {
        #region abstract interface

        public override string ColumnDefinition
        {
            get
            {
                return "Name NVARCHAR(36) NOT NULL, " +
                            "ChunkID INTEGER NOT NULL, " +
                            "FragID INTEGER NOT NULL, " +
                            "MachineID INT, " +
                            "Primary Key(Name, ChunkID, FragID)";
            }
        }

        public override string TableName { get { return "Frags"; } }

        public override string Columns { get { return "Name, ChunkID, FragID, MachineID"; } }

        public override IEnumerable<string> CreateIndicesText
        {
            // Descending index on MachineID, used by the machine join in GetFragDescriptions and
            // by deletes filtered on MachineID.
            get { return new[] {"CREATE INDEX IF NOT EXISTS [IX_Frags_MachineID] ON [Frags]([MachineID]  DESC)"}; }
        }

        #endregion
    }

    /// <summary>
    /// Each storage machine gets an auto-increment ID that Frags.MachineID points at. StorageName
    /// is unique, so one machine GUID maps to exactly one ID.
    /// </summary>
    class StorageMachinesSchema : SchemaDefinition
    {
        #region abstract interface

        public override string ColumnDefinition
        {
            get
            {
                return "ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                        "StorageName NVARCHAR(36) UNIQUE NOT NULL, " +
                        "Created DATETIME, " +
                        "VerificationsMissed INTEGER DEFAULT 0, " +
                        "LastRSVRequest DATETIME, " +
                        "LastRSVResponse DATETIME";
            }
        }

        public override string TableName { get { return "StorageMachines"; } }

        public override string Columns { get { return "ID, StorageName, Created, VerificationsMissed, LastRSVRequest, LastRSVResponse"; } }

        public override IEnumerable<string> CreateIndicesText { get { return new string[0]; } }

        #endregion
    }

    public static class SourcedFragsHelper
    {
        #region Download

        /// <summary>
        /// Convenience overload: duplicates are collected into a list the caller never sees, and no
        /// pause is taken between batches because perfwait is 0.
        /// </summary>
        public static bool InsertOrIgnoreFragDescriptions(List<FragDescription> fragDescriptions, int machineID, OperationCanceller opCanceller, bool isRebuild = false)
        {
            List<FragDescription> existing = new List<FragDescription>();
            return InsertOrIgnoreFragDescriptions(fragDescriptions, machineID, ref existing, 0, opCanceller, isRebuild);
        }

        /// <summary>
        /// Inserts frag descriptions for one machine in batches of 50, opening a new connection for
        /// each batch, either the rebuild connection or a write connection depending on isRebuild.
        /// The machine ID is formatted into the statement once, and the three key values are bound
        /// per row. It returns false for an empty list, because the loop never runs, and also when
        /// cancellation is seen after a batch. Otherwise it returns true.
        /// </summary>
        public static bool InsertOrIgnoreFragDescriptions(List<FragDescription> fragDescriptions, int machineID, ref List<FragDescription> fragsAlreadyExist, int perfwait, OperationCanceller opCanceller, bool isRebuild = false)
        {
            bool ret = false;
            const int batchSize = 50;
            string sql = string.Format("INSERT INTO Frags (Name, ChunkID, FragID, MachineID) VALUES ($Guid, $ChunkId, $FragId, {0})", machineID);
            SQLiteCommand cmd = SOLROTIA.Database.SQLiteCommandPool.Get(sql);
            SQLiteParameter noguid = SOLROTIA.Database.SQLiteParameterPool.Get("$Guid", System.Data.DbType.String);
            SQLiteParameter nochunkid = SOLROTIA.Database.SQLiteParameterPool.Get("$ChunkId", System.Data.DbType.Int32);
            SQLiteParameter nofragid = SOLROTIA.Database.SQLiteParameterPool.Get("$FragId", System.Data.DbType.Int32);
            try
            {
                cmd.Parameters.Add(noguid);
                cmd.Parameters.Add(nochunkid);
                cmd.Parameters.Add(nofragid);
                // idx only advances in the inner loop, so each outer pass takes up to 50 items;
                // for example, 120 items give batches of 50, 50 and 20.
                for (int idx = 0; idx < fragDescriptions.Count;)
                {
                    // Database connection must be recreated periodically to allow some writing to take place.
                    using (var db = isRebuild ? FragsDatabase.OpenForRebuild() : FragsDatabase.OpenForWrite(opCanceller))
                    {
                        // Add a batch of records
                        for (int fileInBatch = 0; fileInBatch < batchSize && idx < fragDescriptions.Count; idx++, fileInBatch++)
                        {
                            try
                            {
                                noguid.Value = fragDescriptions[idx].SourceFileGUID.ToString();
                                nochunkid.Value = fragDescriptions[idx].ChunkID;
                                nofragid.Value = fragDescriptions[idx].FragID;
                                db.ExecuteNonQuery(cmd);
                            }
                            catch (SQLiteException ex)
                            {
                                // A constraint failure means the primary key already exists, so
                                // the frag is logged and added to fragsAlreadyExist and the batch
                                // carries on. Any other SQLite error is logged and rethrown, which
                                // stops the whole run.
                                if (ex.ResultCode == SQLiteErrorCode.Constraint)
                                {
                                    LANVADEXLogger.Debug(LogKey.DataLayer, "Attempted to add a duplicate frag to the sourced frags table. " + fragDescriptions[idx].ToString());
                                    fragsAlreadyExist.Add(fragDescriptions[idx]);
                                }
                                else
                                {
                                    LANVADEXLogger.Error(LogKey.DataLayer, "Error inserting frag description", ex, true);
                                    throw ex;
                                }
                            }
                        }
                    }
                    // The pause applies only when a positive wait was asked for and the input is
                    // larger than one batch, so 50 or fewer items are written without waiting.
                    if(perfwait >0 && fragDescriptions.Count > batchSize)
                        EngineState.PerfWait(perfwait, "InsertOrIgnoreFragDescriptions", opCanceller);
                    // Cancellation is checked only after a whole batch has been written, so up to
                    // 50 rows can still be inserted after it is requested.
                    if (opCanceller.IsCancellationPending) 
                        return false;
                    ret = true;
                    EngineState.CheckUserActivity();
                }
            }
            finally
            {
                // The pooled command goes back even when an insert throws.
                SOLROTIA.Database.SQLiteCommandPool.Free(cmd);
            }
            return ret;
        }

        /// <summary>
        /// Returns every frag stored against the machine with the given storage name, joining Frags
        /// to StorageMachines on the machine ID. A machine with no StorageMachines row yields an
        /// empty list. SyncFragDescriptions compares the machine's report against this result.
        /// </summary>
        public static FragDescriptionList2 GetFragDescriptions(Guid storageMachineName, OperationCanceller canceller)
        {
            string sql = string.Format("SELECT Name, ChunkID, FragID FROM Frags f INNER JOIN StorageMachines sm ON sm.ID = f.MachineID WHERE sm.storageName = '{0}'",
                                    storageMachineName);
            var fds = new FragDescriptionList2();
            foreach (DataRow row in FragsHelper.ExecuteQuery(sql, canceller).Rows)
            {
                // Name holds a GUID string and is parsed back into a Guid; a value that is not a
                // valid GUID makes the constructor throw.
                fds.Add(new FragDescription(new Guid(row["Name"].ToString()),
                                            Convert.ToInt32(row["ChunkID"]), Convert.ToInt32(row["FragID"])));
            }
            return fds;
        }

        /// <summary>
        /// Removes frag rows on every machine whose Name matches one of the given source-file
        /// GUIDs, reusing one parameterised DELETE on a single write connection. An empty sequence
        /// does nothing, not even logging. Cancellation stops between deletes, and the deletes
        /// already done stay applied.
        /// </summary>
        public static void DeleteFragsByStorageName(IEnumerable<Guid> sourceFileGUIDs, OperationCanceller opCanceller)
        {
            if (sourceFileGUIDs.Count() > 0)
            {
                LANVADEXLogger.Debug(LogKey.ClientAutoDelete, string.Format("Begin deleting {0} frags by storage name", sourceFileGUIDs.Count()));
                const string sqlHead = "DELETE FROM Frags WHERE Name = $Name";
                var cmd = Database.SQLiteCommandPool.Get(sqlHead);
                var guidP = Database.SQLiteParameterPool.Get("$Name", System.Data.DbType.String);
                try
                {
                    cmd.Parameters.Add(guidP);
                    using (var db = FragsDatabase.OpenForWrite(opCanceller))
                    {
                        foreach (var guid in sourceFileGUIDs)
                        {
                            if (opCanceller.IsCancellationPending) break;
                            guidP.Value = guid.ToString();
                            db.ExecuteNonQuery(cmd);
                        }
                    }
                }
                finally
                {
                    Database.SQLiteCommandPool.Free(cmd);
                }
                LANVADEXLogger.Debug(LogKey.ClientAutoDelete, string.Format("Done deleting {0} frags by storage name", sourceFileGUIDs.Count()));
            }
        }

        /// <summary>
        /// Lists the chunk and frag IDs recorded for one source file across all machines; a file
        /// with no frags gives an empty list.
        /// </summary>
        public static ChunkAndFragIDList SelectFragsByStorageName(Guid sourceFileGUID, OperationCanceller canceller)
        {
            var frags = new ChunkAndFragIDList();
            string sql = string.Format("SELECT FragID, ChunkID FROM Frags WHERE Name = '{0}'", sourceFileGUID.ToString());
            DataTable dt = FragsHelper.ExecuteQuery(sql, canceller);
            foreach (var row in dt.Select())
            {
                frags.Add(Convert.ToInt32(row["ChunkID"]), Convert.ToInt32(row["FragID"]));
            }
            return frags;
        }

        /// <summary>
        /// Builds a quoted, comma-separated IN list from the GUID strings, for example "a" and "b"
        /// become 'a','b'. Single quotes inside a value are doubled, and a null entry becomes an
        /// empty string. The result is the StorageName of every machine that holds at least one
        /// frag of those files. Each machine appears once, because the outer query picks from
        /// StorageMachines by ID membership rather than joining per frag.
        /// </summary>
        public static List<string> SelectStorageTargetsByStorageNames(List<string> sourceFileGuids, OperationCanceller canceller)
        {
            List<string> storageGuids = new List<string>();
            StringBuilder fileGuidClause = new StringBuilder();
            for (int i = 0; i < sourceFileGuids.Count; i++)
            {
                fileGuidClause.Append(string.Format("'{0}'", (sourceFileGuids[i] ?? "").Replace("'", "''")));
                if (i < sourceFileGuids.Count - 1)
                    fileGuidClause.Append(",");
            }
            string sql = string.Format("SELECT StorageName FROM StorageMachines WHERE ID in (SELECT MachineID FROM Frags WHERE Name in ({0}))", fileGuidClause.ToString());
            DataTable dt = FragsHelper.ExecuteQuery(sql, canceller);
            foreach (var row in dt.Rows)
            {
                storageGuids.Add((row as DataRow)["StorageName"].ToString());
            }
            return storageGuids;
        }

        /// <summary>
        /// Deletes specific frags recorded against one machine, matching all four columns. An empty
        /// sequence does nothing. A SQLite error on one row is logged and that row is skipped.
        /// Cancellation ends the loop early, but the closing log line still reports the full input
        /// count.
        /// </summary>
        public static void DeleteFragDescriptions(IEnumerable<FragDescription> fragDescs, Guid machineStorageName, OperationCanceller opCanceller)
        {
            if (fragDescs.Any())
            {
                const string sqlHead = "DELETE FROM Frags WHERE Name = $Name AND ChunkID = $ChunkID AND FragID = $FragID AND MachineID = $MachineID";
                var cmd = SOLROTIA.Database.SQLiteCommandPool.Get(sqlHead);
                var nameP = SOLROTIA.Database.SQLiteParameterPool.Get("$Name", System.Data.DbType.String);
                var chunkP = SOLROTIA.Database.SQLiteParameterPool.Get("$ChunkID", System.Data.DbType.Int32);
                var fragP = SOLROTIA.Database.SQLiteParameterPool.Get("$FragID", System.Data.DbType.Int32);
                var machineIdP = SOLROTIA.Database.SQLiteParameterPool.Get("$MachineID", System.Data.DbType.Int32);
                try
                {
                    cmd.Parameters.Add(nameP);
                    cmd.Parameters.Add(chunkP);
                    cmd.Parameters.Add(fragP);
                    cmd.Parameters.Add(machineIdP);
                    using (var db = FragsDatabase.OpenForWrite(opCanceller))
                    {
                        // The machine ID is resolved once through
                        // StorageMachineUpdater.AddOrSelect while the write connection is open,
                        // then bound for every row, because all descriptions belong to the same
                        // machine.
                        int machineID = new StorageMachineUpdater(machineStorageName, opCanceller).AddOrSelect();
                        machineIdP.Value = machineID;
                        foreach(var fragDesc in fragDescs)
                        {
                            if (opCanceller.IsCancellationPending) break;
                            try
                            {
                                nameP.Value = fragDesc.SourceFileGUID.ToString();
                                chunkP.Value = fragDesc.ChunkID;
                                fragP.Value = fragDesc.FragID;
                                db.ExecuteNonQuery(cmd);
                            }
                            catch(SQLiteException ex)
                            {
                                LANVADEXLogger.Error(LogKey.DataLayer, "Unable to delete frag, skipping frag", ex);
                            }
                        }
                    }
                }
                finally
                {
                    SOLROTIA.Database.SQLiteCommandPool.Free(cmd);
                }
                LANVADEXLogger.Debug(LogKey.ClientAutoDelete, string.Format("Done deleting {0} frag descriptions", fragDescs.Count()));
            }
        }

        /// <summary>
        /// Removes every frag row held by the given machine ID in one statement.
        /// </summary>
        public static void DeleteSourcedFragsByMachineID(int machineID, OperationCanceller canceller)
        {
            using (var db = FragsDatabase.OpenForWrite(canceller))
            {
                db.ExecuteNonQuery("DELETE FROM Frags WHERE MachineID = " + machineID);
            }
        }

        /// <summary>
        /// Reconciles the stored frags for a machine with the list the machine reported, using set
        /// differences. Frags that were reported but not stored become candidates to add, and frags
        /// that were stored but not reported are deleted; for example, stored {A,B} and reported
        /// {B,C} deletes A and considers C. Except relies on FragDescription equality, so the
        /// result depends on how that type compares. Candidates whose source GUID is not returned
        /// by GetExistingSourceFileGuids come back as StrandedFrags and are not inserted. The rest
        /// are inserted, and any that already exist come back as DupFrags. PerfWait(333) is called
        /// between the steps.
        /// </summary>
        public static SyncFragsResult SyncFragDescriptions(Guid machine, FragDescriptionList2 reportedFragDescs, OperationCanceller opCanceller)
        {
            try
            {
                SyncFragsResult ret = new SyncFragsResult();
                var fragsInDB = GetFragDescriptions(machine, opCanceller);

                List<FragDescription> frags = new List<FragDescription>();
                // Calculate the difference between the two lists and determine the frags to add
                frags.AddRange(reportedFragDescs.Except(fragsInDB));
                List<FragDescription> toDelete = new List<FragDescription>();
                // Calculate the difference between the two lists and determine the frags to delete
                toDelete.AddRange(fragsInDB.Except(reportedFragDescs));


                EngineState.PerfWait(333, "SyncFragDescriptions", opCanceller);

                if (toDelete.Any())
                {
                    DeleteFragDescriptions(toDelete, machine, opCanceller);
                }

                EngineState.PerfWait(333, "SyncFragDescriptions", opCanceller);

                if (frags.Any())
                {
                    // Only add the ones where the sourcefileguid exists in the ProtectedFiles table.
                    var sourceFileGuids = new HashSet<Guid>();
                    foreach (var item in frags)
                    {
                        sourceFileGuids.Add(item.SourceFileGUID);
                    }
                    var existingGuids = ClientSourceFilesList.GetExistingSourceFileGuids(sourceFileGuids, opCanceller);

                    EngineState.PerfWait(333, "SyncFragDescriptions", opCanceller);

                    List<FragDescription> stranded = new List<FragDescription>();
                    stranded.AddRange(frags.Where(m=>!existingGuids.Contains(m.SourceFileGUID)));
                    ret.StrandedFrags = stranded;

                    EngineState.PerfWait(333, "SyncFragDescriptions", opCanceller);

                    List<FragDescription> existing = new List<FragDescription>();
                    existing.AddRange(frags.Where(m => existingGuids.Contains(m.SourceFileGUID)));

                    EngineState.PerfWait(333, "SyncFragDescriptions", opCanceller);

                    if (existing.Any())
                    {
                        // The machine ID is resolved only when there is something to insert, so a
                        // sync that only deletes never calls AddOrSelect here.
                        int machineID = new StorageMachineUpdater(machine, opCanceller).AddOrSelect();

                        List<FragDescription> priorExistingFrags = new List<FragDescription>();
                        // Insert frag descriptions synchronously to avoid confusion as to when the process is finished.
                        InsertOrIgnoreFragDescriptions(existing, machineID, ref priorExistingFrags, 242, opCanceller, false);
                        ret.DupFrags = priorExistingFrags;
                    }
                }

                EngineState.PerfWait(333, "SyncFragDescriptions", opCanceller);

                // RecordsAdded counts every reported-but-missing frag, including stranded and
                // duplicate ones that were not inserted by this call.
                ret.RecordsAdded = frags.Count;
                ret.RecordsDeleted = toDelete.Count;

                return ret;
            }
            catch(Exception ex)
            {
                // Any failure from the lookups, deletes or inserts is logged and rethrown to the
                // caller.
                LANVADEXLogger.Error(LogKey.DataLayer, "Error Syncing Frag Descriptions", ex, true);
                throw ex;
            }
        }
        #endregion
    }
    #endregion
}
