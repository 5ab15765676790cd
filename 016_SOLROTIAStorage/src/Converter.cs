using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.Storage.Databases;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Storage.Repository;
using SOLROTIA.Storage.Writers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using File = SOLROTIA.IO.File;

namespace SOLROTIA.Storage
{
    //The process required to move from the older single database per machine to sharded dictionary databases is long and onerous. We would prefer to just distribute
    //updates and have no special migrations to run, but, that isn't realistic. This code is a stop gap to help long time hosts migrate from a single drive or
    //multiple drives to a "sharded" set of databases. 

    public static class Converter
    {
        /// <summary>
        /// Converts every older storage database on this host, resuming the database recorded in
        /// the saved-place file and starting all others from their first row.
        /// </summary>
        public static void ConvertAll(OperationCanceller canceller)
        {
            var e = new StorageDBEnumerator(CurrentConfig.Instance.MachineStorageName, canceller);

            int resumeRowId;
            DBIdentifier dbIDPrevious;
            // A missing or unreadable saved-place file yields row -1 and a default identifier,
            // which matches no database, so every database then starts from the beginning.
            GetOurSavedPlace(out resumeRowId, out dbIDPrevious);

            while (e.MoveNext())
            {
                try
                {
                    if (canceller.IsCancellationPending)
                        return;

                    // Only the same source and drive resume from the saved row; a different
                    // database restarts from -1 so a row number from one database never skips rows
                    // in another.
                    if (dbIDPrevious.MachineStorageName == e.Current.MachineStorageName && dbIDPrevious.Drive == e.Current.Drive)
                    {
                        Convert(e.Current, canceller, SaveOurPlace, resumeRowId);   //resume previous work
                    }
                    else
                    {
                        Convert(e.Current, canceller, SaveOurPlace, -1);   //start from the beginning because we came from a different database
                    }
                }
                catch (Exception err)
                {
                    LANVADEXLogger.Error(LogHelper.TraceKey, "Error converting storage db to warehouse.", err);
                    // A failed database is logged, then waits 30 seconds before the next one; the
                    // loop goes on rather than stopping the whole run.
                    EngineState.WorkWait(30000, canceller);
                }
            }

            //No matter how often this is executed it doesn't do any harm. This will ensure the remote machine sizes are accurate.
            StorageSizeCalculator.SetStorageSizeOnDiskAllDrives(CurrentConfig.Instance.MachineStorageName, canceller);
        }

        /// <summary>
        /// Converts one source machine's databases without recording progress, so an interrupted
        /// run here restarts from the first row next time.
        /// </summary>
        public static void Convert(Guid machine, OperationCanceller canceller)
        {
            var e = new StorageDBEnumOneMachine(machine.ToString(), CurrentConfig.Instance.MachineStorageName, canceller);

            while (e.MoveNext())
            {
                if (canceller.IsCancellationPending)
                    return;

                Convert(e.Current, canceller, Dummy, -1);
            }
        }

        /// <summary>
        /// One lock object per source machine, created under syncsync, so two conversions of the
        /// same source never write its dictionary stores at once.
        /// </summary>
        private static Dictionary<Guid, object> syncronizer = new Dictionary<Guid, object>();
        private static object syncsync = new object();

        private static void Convert(DBIdentifier dbID, OperationCanceller canceller, Action<DBIdentifier, int> saveourPlace, int rowID)
        {
            LANVADEXLogger.Debug(LogHelper.TraceKey, "Converting databases for " + dbID.MachineStorageName.ToString());

            lock (syncsync)
            {
                if (!syncronizer.ContainsKey(dbID.MachineStorageName))
                {
                    syncronizer.Add(dbID.MachineStorageName, new object());
                }
            }

            lock (syncronizer[dbID.MachineStorageName])   //ensure this source has no storage confusion
            {

                if (canceller.IsCancellationPending)
                    return;

                var ld = new Common.Computer.LifeboatDrive(dbID.Drive);

                // A missing database file means it was converted and deleted earlier, so there is
                // nothing to do.
                if (!File.Exists(StorageDatabase.GetDBFilePath(dbID)))
                    return;   //it must have already been converted

                if (canceller.IsCancellationPending)
                    return;

                var handler = new NewStorageHandler(canceller);
                var pendingFrags = new List<Frag>();

                int index = 0;
                foreach (var frag in StoredFragList.GetAll(dbID, rowID, canceller))
                {
                    pendingFrags.Add(frag);

                    if (canceller.IsCancellationPending)
                        break;

                    // Frags are stored in batches of 100 with a short throttle wait before each
                    // batch, which keeps the load on the machine down.
                    if (pendingFrags.Count == 100)
                    {
                        EngineState.PerfWait(200, "Storage DB conversion", canceller);

                        handler.Store(ld, dbID.MachineStorageName, CurrentConfig.Instance.MachineStorageName, pendingFrags);
                        // The place is saved only after a batch is stored and only when not
                        // cancelled, so a resume never skips rows that were not written.
                        if (!canceller.IsCancellationPending)
                            saveourPlace(dbID, frag.RowID);

                        pendingFrags.Clear();

                        // index counts batches, so a collection runs on the 1st, 11th, 21st batch
                        // and so on.
                        if (index++ % 10 == 0)  //garbage collect once every so often
                        {
                            GC.Collect();
                        }
                    }
                }

                // The remainder is stored even after cancellation, but its place is not saved, so
                // a resume may store those rows again.
                if (pendingFrags.Count > 0)  //whatever is left over
                {
                    handler.Store(ld, dbID.MachineStorageName, CurrentConfig.Instance.MachineStorageName, pendingFrags);
                    pendingFrags.Clear();
                }

                // The old database is deleted only when the run was not cancelled, because the
                // existence check above treats a missing file as fully converted.
                if (!canceller.IsCancellationPending)	//Delete db
                {
                    StorageDatabase.DeleteDatabase(dbID); //called when we know everything has been transfered
                }

                // The size is recalculated after conversion and is written only when not
                // cancelled.
                long sizeOnDisk = StorageSizeCalculator.CalcStorageSizeOnDisk(ld, CurrentConfig.Instance.MachineStorageName, canceller);
                if (!canceller.IsCancellationPending)
                {
                    ld.StorageSize = sizeOnDisk;  //this keeps the config file updated for this computer for storage size for this drive
                }

            }
        }

        /// <summary>
        /// Progress callback that does nothing, for conversions that are not resumable.
        /// </summary>
        private static void Dummy(DBIdentifier d, int a)
        { }

        private static string StorageConversionDatPath
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}{1}", Globals.AppDataPath, "\\storageConversion.dat");
            }
        }

        /// <summary>
        /// The record holds the drive string, the 16 bytes of the source GUID and the row ID, in
        /// the order GetOurSavedPlace reads them.
        /// </summary>
        private static void SaveOurPlace(DBIdentifier d, int rowID)
        {
            using (
                var fs = File.OpenWrite(StorageConversionDatPath))
            {
                using (var writer = new BinaryWriter(fs))
                {
                    writer.Write(d.Drive);
                    writer.Write(d.MachineStorageName.ToByteArray());
                    writer.Write(rowID);
                }
            }
        }

        /// <summary>
        /// Any error while reading counts as no saved place.
        /// </summary>
        private static void GetOurSavedPlace(out int rowID, out DBIdentifier dbID)
        {
            try
            {
                if (File.Exists(StorageConversionDatPath))
                {
                    using (
                   var fs = File.OpenRead(StorageConversionDatPath))
                    {
                        using (var reader = new BinaryReader(fs))
                        {
                            dbID = new DBIdentifier(reader.ReadString(), new Guid(reader.ReadBytes(16)), CurrentConfig.Instance.MachineStorageName);
                            rowID = reader.ReadInt32();
                        }
                    }
                }
                else
                {
                    rowID = -1;
                    dbID = default(DBIdentifier);
                }
            }
            catch
            {
                rowID = -1;
                dbID = default(DBIdentifier);
            }
        }
    }
}
