using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SOLROTIA.Backup.Agent;
using SOLROTIA.Common.PersistedStore;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup.Scan
{
    public class NewFileMonitor : BackupSetMonitor
    {
        NewCSFCache CSFCache;


        /// <summary>
        /// Constructs an instance of NewFileMonitor
        /// </summary>
        /// <param name="p">The pauser for coordination of backup operations</param>
        /// <param name="oc">An operation capable of indicating when this task is cancelled</param>
        public NewFileMonitor ( Pauser p, OperationCanceller oc )
            : base( p, oc )
        {
            CSFCache = new NewCSFCache( oc );
        }

        /// <summary>
        /// Queries the operating file system for a list of all files and
        /// inserts any found into the protected file record.
        /// </summary>
        /// <returns>The number of files which were included during the scan</returns>
        public override int Scan ()
        {
            int count = 0;
            string lastVSN = "";

            //Collect in list, then batch to db, otherwise throughput=200/sec
            List<KeyValuePair<string, string>> pathList = new List<KeyValuePair<string, string>>();

            /// State machine to reset when the vsn (hence drive index) changes.
            foreach ( var includedFile in new NewFileScanList( Canceller ) )
            {
                if ( IsCancellationPending )
                {
                    break;
                }

                monitorPauser.CheckWait();

                //only skip scans if backup set scan is complete
                if ( !CurrentStore.Instance.IsFirstScanComplete )
                {
                    // count goes up only here, so the returned count covers every scanned path,
                    // not only newly added records.
                    if ( ( ++count ) % 200 == 0 )
                    {
                        /* Now that there is no database transaction tying the include list to the
                         * creation of these records, we can do periodic table locking for as long
                         * as we want.  Here, we'll reap periodic waits to ensure we don't interfere
                         * with the operating system too much. */
                        EngineState.PerfWait( 247, "NewFileMonitor", Canceller );
                        CSFCache.CheckExpiration();
                        EngineState.CheckUserActivity();
                    }

                    if ( count % 1000 == 0 )
                    {
                        EngineState.Instance.CurrentFeatureStatus = AccountStatusRuleEngine.GetFeatures( AccountStatusCache.CachedStatus, Canceller );
                    }
                }
                else
                {
                    if ( ( ++count ) % 30 == 0 )
                    {
                        /* Now that there is no database transaction tying the include list to the
                         * creation of these records, we can do periodic table locking for as long
                         * as we want.  Here, we'll reap periodic waits to ensure we don't interfere
                         * with the operating system too much. */
                        EngineState.PerfWait( 1548, "NewFileMonitor", Canceller );
                        CSFCache.CheckExpiration();
                        EngineState.CheckUserActivity();
                    }
                }

                /* Add inclusions in batches by volume. */
                if ( ( lastVSN != includedFile.Value && pathList.Count > 0 ) || pathList.Count >= 200 )
                {
                    try
                    {
                        FileScanner.IncludeFiles( pathList.Select( f => f.Key ), lastVSN, CSFCache, Canceller );
                    }
                    finally
                    {
                        pathList.Clear();
                    }
                }

                pathList.Add( includedFile );
                lastVSN = includedFile.Value;
            }

            // The last partial batch is written here, and so is a batch cut short by cancellation.
            if ( pathList.Count > 0 )
            {
                FileScanner.IncludeFiles( pathList.Select( f => f.Key ), lastVSN, CSFCache, Canceller );
            }

            CSFCache.FlushCache();
            return count;
        }

    }

    /// <summary>
    /// Caches new protected file records to improve insert performance to the database.
    /// </summary>
    public class NewCSFCache : CancellableObject
    {
        List<ClientSourceFile> CSFCache = new List<ClientSourceFile>();
        DateTime LastCacheFlush = DateTime.Now;
        TimeSpan CacheExpiration = new TimeSpan( 0, 0, 30 );

        /// <summary>
        /// Constructs an instance of NewCSFCache
        /// </summary>
        /// <param name="oc">An operation capable of expressing that this cache has
        /// expired.</param>
        public NewCSFCache ( OperationCanceller oc )
            : base( oc )
        { }

        /// <summary>
        /// Add a record to the cache.
        /// </summary>
        /// <param name="pfr">The protected file record to add to the database upon flushing.</param>
        public void Add ( ClientSourceFile pfr )
        {
            // Duplicate source names are dropped silently; the check is a linear scan, bounded by
            // the 200-record limit.
            if ( CSFCache.Find( c => c.SourceName == pfr.SourceName ) == null )
            {
                CSFCache.Add( pfr );
                if ( CSFCache.Count >= 200 )
                    FlushCache();
            }
        }

        /// <summary>
        /// Used to inform this cache when the current time is past its expiration.  This
        /// should be done often during time expensive operations in case of expiration
        /// of this cache to prevent performance idle on inserts to the database.
        /// </summary>
        public void CheckExpiration ()
        {
            if ( LastCacheFlush.Add( CacheExpiration ) < DateTime.Now )
                FlushCache();
        }

        /// <summary>
        /// Inserts all cached records into the database.
        /// </summary>
        public void FlushCache ()
        {
            if ( CSFCache != null )
            {
                LANVADEXLogger.Debug( LogKey.DatabaseActivity, "Flushing CSF cache." );
                if ( CSFCache.Count > 0 )
                {
                    // Records go back to the pool only after the bulk insert; if the insert
                    // throws, they stay cached for the next flush.
                    ClientSourceFile.BulkInsert( CSFCache, Canceller );
                    foreach(ClientSourceFile file in CSFCache)
                    {
                        SOLROTIA.Database.ClientSourceFilePool.Free(file);
                    }
                    CSFCache.Clear();
                }
                LastCacheFlush = DateTime.Now;
            }
        }

    }
}
