/*
 * Gathers per-connection send statistics and turns them into a periodic upload record.
 * SendPackagesStat holds one connection's total bytes, dropped packets and first-start and
 * last-end times, with the calendar's MinSupportedDateTime meaning "not set".
 * SendPackagesStatCollector keys these by random Guid behind a lock and computes totals and a
 * busy-time speed. SendPackagesStatsAggregator is a singleton that wraps the collector, counts
 * successes and failures and tracks an overall time window. Connections call AddNewSendStat on
 * connect, then UpdateSuccess or UpdateFailure per send, then IsStatValid and RemoveStat on
 * dispose. GetStatsToUploadAndReset builds the snapshot and then clears finished stats and
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.P2P.Stats
{
    public class SendPackagesStat
    {
        /// <summary>
        /// ResetStats uses this to discard stats that never recorded an end within
        /// Globals.StatTimeout.
        /// </summary>
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// True only once a send has set EndTime after StartTime; a single send whose start and end
        /// hold the same DateTime.Now value leaves the stat invalid.
        /// </summary>
        public bool IsValid { get { return StartTime < EndTime; } }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int TotalBytes { get; set; }
        public int TotalPacketsDropped { get; set; }

        public SendPackagesStat()
        {
            CreatedTime = DateTime.Now;
            // MinSupportedDateTime is the "not set" sentinel that every comparison in this file
            // tests against.
            StartTime = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
            EndTime = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
            TotalBytes = 0;
            TotalPacketsDropped = 0;
        }
    }

    public class SendPackagesStatCollector
    {
        /// <summary>
        /// Static, so every collector instance shares this one lock.
        /// </summary>
        private static object SyncRoot = new Object();

        private Dictionary<Guid, SendPackagesStat> StatsCollection;

        public SendPackagesStatCollector()
        {
            StatsCollection = new Dictionary<Guid, SendPackagesStat>();
        }

        public Guid AddNew(SendPackagesStat stat)
        {
            lock(SyncRoot)
            {
                // Each stat gets a fresh random key, so adding the same stat object twice creates
                // two entries.
                Guid key = Guid.NewGuid();
                StatsCollection.Add(key, stat);
                return key;
            }
        }

        /// <summary>
        /// Unknown keys are ignored silently, for example after UpdateFailure removed the stat. The
        /// first update sets the start, and later updates keep it while overwriting the end and
        /// adding bytes and drops. Sends 10:00:00–10:00:02 with 500 B and 10:00:05–10:00:06 with
        /// 300 B give start 10:00:00, end 10:00:06 and 800 bytes.
        /// </summary>
        public void AddStats(Guid key, int bytes, int packetsDropped, DateTime startTime, DateTime endTime)
        {
            lock(SyncRoot)
            {
                if(StatsCollection.ContainsKey(key))
                {
                    if(StatsCollection[key].StartTime == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
                    {
                        StatsCollection[key].StartTime = startTime;
                        StatsCollection[key].EndTime = endTime;
                    }

                    // The last call wins, even if its end is earlier than the stored one.
                    StatsCollection[key].EndTime = endTime;
                    StatsCollection[key].TotalPacketsDropped += packetsDropped;
                    StatsCollection[key].TotalBytes += bytes;
                }
            }
        }

        public void RemoveStat(Guid key)
        {
            lock(SyncRoot)
            {
                StatsCollection.Remove(key);
            }
        }

        public bool isStatValid(Guid key)
        {
            lock(SyncRoot)
            {
                // A missing key reports not valid.
                if(StatsCollection.ContainsKey(key))
                {
                    return StatsCollection[key].IsValid;
                }
            }

            return false;
        }

        public bool Any()
        {
            bool result;
            lock(SyncRoot)
            {
                result = StatsCollection.Any();
            }
            return result;
        }

        /// <summary>
        /// Keeps only stats that have no end yet and are younger than Globals.StatTimeout. Finished
        /// stats and stale unfinished ones are removed.
        /// </summary>
        public void ResetStats()
        {
            List<Guid> keysSnapshot;
            lock(SyncRoot)
            {
                // The keys are copied first, because removing entries while enumerating
                // Dictionary.Keys would throw.
                keysSnapshot = StatsCollection.Keys.Select(k => k).ToList();
                foreach(Guid key in keysSnapshot)
                {
                    // Remove all stats with valid end time
                    if(StatsCollection[key].EndTime != CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
                    {
                        StatsCollection.Remove(key);
                    }
                    else if(StatsCollection[key].CreatedTime.Add(Globals.StatTimeout) < DateTime.Now)
                    {
                        // Remove all stats that are stuck older than required time out
                        StatsCollection.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Enumerable.Min throws on an empty dictionary, so callers check Any first. Unstarted
        /// stats hold the sentinel start, so the result is the sentinel whenever one exists.
        /// </summary>
        public DateTime GetEarliestTime()
        {
            DateTime result;
            lock(SyncRoot)
            {
                result = StatsCollection.Min(d => d.Value.StartTime);
            }
            return result;
        }

        public int TotalBytes()
        {
            int result;
            lock(SyncRoot)
            {
                result = StatsCollection.Sum(d => d.Value.TotalBytes);
            }
            return result;
        }
        
        public int TotalPacketsDropped()
        {
            int result;
            lock(SyncRoot)
            {
                result = StatsCollection.Sum(d => d.Value.TotalPacketsDropped);
            }
            return result;
        }
        
        /// <summary>
        /// Merges the [StartTime, EndTime] intervals of finished stats into their union length,
        /// then divides total KB by those seconds, so idle gaps are not counted. For [0s,4s],
        /// [2s,6s] and [10s,12s], the union is [0,6]+[10,12] = 8 s, and 8192 bytes gives 8 KB / 8 s
        /// = 1.
        /// </summary>
        public int Average()
        {
            TimeSpan interval = TimeSpan.Zero;
            double sizeKbytes = 0;

            lock(SyncRoot)
            {
                // Exit if no stats are available
                if(!StatsCollection.Any())
                {
                    return 0;
                }

                // order the stats collection by start date
                var orderedKeys = from k in StatsCollection.Keys
                                  orderby StatsCollection[k].StartTime
                                  select k;
                // initialize the start and end date to first started date 
                DateTime start = StatsCollection[orderedKeys.First()].StartTime;
                // If the earliest stat is unfinished, start and end are both the sentinel. The
                // first finished stat then falls into the else branch and adds a zero interval.
                DateTime end = StatsCollection[orderedKeys.First()].EndTime;

                // Keys are visited in ascending StartTime, so each stat either overlaps the
                // current interval, extends it, or starts a new one.
                foreach(Guid key in orderedKeys)
                {
                    // skip unfinished stats
                    if(StatsCollection[key].EndTime == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
                    {
                        continue;
                    }

                    // if earlier than start push new interval, and buckets the last calculated deltaT value
                    if(StatsCollection[key].StartTime < start)
                    {
                        start = StatsCollection[key].StartTime;
                        if(StatsCollection[key].EndTime > end)
                        {
                            end = StatsCollection[key].EndTime;
                        }
                    }
                        // if between earlier started and later ended extend current interval
                    else if(StatsCollection[key].StartTime <= end)
                    {
                        if(end < StatsCollection[key].EndTime)
                        {
                            end = StatsCollection[key].EndTime;
                        }
                    }
                        // if later than end - push new interval to accumulate
                    else
                    {
                        // A disjoint stat closes the current interval into the running total and
                        // starts a new one.
                        interval += end - start;
                        start = StatsCollection[key].StartTime;
                        end = StatsCollection[key].EndTime;
                    }
                }

                // get last accumulated time interval 
                if(end == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
                {
                    // Returns 0 when every stat is unfinished, so the end never left the sentinel.
                    return 0;
                }
                interval += end - start;

                // calculate speed
                sizeKbytes = TotalBytes() / 1024.0;
            }

            // Guards the division when all finished intervals have zero length.
            if(interval == TimeSpan.Zero)
            {
                return 0;
            }

            // Convert.ToInt32 rounds the KB/s value to the nearest integer, with ties going to
            // even.
            return Convert.ToInt32(sizeKbytes / interval.TotalSeconds);
        }
    }

    public class SendPackagesStatsAggregator
    {
        /// <summary>
        /// A static readonly field behind a private constructor gives one instance per process.
        /// </summary>
        private static readonly SendPackagesStatsAggregator instance = new SendPackagesStatsAggregator();

        public static SendPackagesStatsAggregator Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Guards the counters and the window; IsStatValid and RemoveStat skip it and rely only on
        /// the collector's own lock.
        /// </summary>
        private object Lock = new object();

        private SendPackagesStatsAggregator()
        {
            // init start and end status of P2P stat collection - these are used for AvgKbpsEffective calcs
            StatCollectionStartTime = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
            StatCollectionEndTime = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
            SendPackagesCollection = new SendPackagesStatCollector();
        }

        /// <summary>
        /// These counters cover one upload period and are zeroed in GetStatsToUploadAndReset.
        /// </summary>
        private int SuccessCount { get; set; }
        private int FailCount { get; set; }
        private SendPackagesStatCollector SendPackagesCollection { get; set; }
        private int PacketsDropped { get; set; }

        // used for AvgKbpsEffective calcs
        private DateTime StatCollectionStartTime { get; set; }
        /// <summary>
        /// The window runs from the earliest send start in the period to the end of the most recent
        /// successful send.
        /// </summary>
        private DateTime StatCollectionEndTime { get; set; }

        /// <summary>
        /// Gets the upload data stats with recalc of working sizes
        /// </summary>
        /// <returns>upload data stats</returns>
        public SOLROTIA.Shared.Stats.SendPackageStatsDTO GetStatsToUploadAndReset(
            OperationCanceller canceller)
        {
            return GetStatsToUploadAndReset(true, canceller);
        }

        public SOLROTIA.Shared.Stats.SendPackageStatsDTO GetStatsToUploadAndReset(
            bool uploadWorkingSize, OperationCanceller canceller)
        {
            // The connection counts are read and reset before Lock is taken, in their own
            // aggregator.
            int p2pCount = P2PTransportProxyStatsAggregator.Instance.GetAndResetP2PCount();
            int relayCount = P2PTransportProxyStatsAggregator.Instance.GetAndResetRelayCount();

            int totalSize;
            SOLROTIA.Shared.Stats.SendPackageStatsDTO retval;
            lock (Lock)
            {
                // recalc working size (dynamic) for drive recovery stats, do not recalc if called from peer-status method
                if (uploadWorkingSize)
                {
                    // The working-size recalculation runs only when uploadWorkingSize is true, and
                    // TotalWorkingSizeMB is 0 otherwise.
                    SOLROTIA.Common.Drive.RecalcWorkingSizes.RecalcAll(canceller);
                }

                totalSize = SendPackagesCollection.TotalBytes();

                // AvgKBpsWhileSending counts only merged busy intervals, while AvgKBpsEffective
                // spreads the bytes over the whole window, idle gaps included. A sentinel window
                // end means no success this period and gives 0; StatsHelper throws
                // ArgumentException if the end is not after the start. TotalSizeKB is bytes
                // divided by 1024, so 5000 bytes gives 4. The working-size sum is truncated to
                // whole megabytes.
                retval = new SOLROTIA.Shared.Stats.SendPackageStatsDTO
                {
                    AvgKBpsWhileSending = Convert.ToInt32(SendPackagesCollection.Average()),
                    TotalSizeKB = StatsHelper.CalcKBps(totalSize),
                    FailCount = FailCount,
                    SuccessCount = SuccessCount,
                    PacketsDropped = SendPackagesCollection.TotalPacketsDropped(),
                    AvgKBpsEffective = StatCollectionEndTime == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime ?
                                        0 : StatsHelper.CalcKBps(StatCollectionStartTime, StatCollectionEndTime, totalSize),
                    P2PConnectionCount = p2pCount,
                    RelayConnectionCount = relayCount,
                    TotalWorkingSizeMB = uploadWorkingSize ? (int)(SOLROTIA.Common.Computer.LocalMachine.LifeboatDrives.Sum(s => s.WorkingSize) / 1024 / 1024) : 0
                };

                // Unfinished stats survive, so open connections keep their keys. A connection
                // whose finished stat is removed here has its later AddStats calls ignored,
                // although SuccessCount still counts them.
                SendPackagesCollection.ResetStats();
                StatCollectionEndTime = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
                StatCollectionStartTime = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
                SuccessCount = 0;
                FailCount = 0;
                PacketsDropped = 0;
            }

            return retval;
        }

        #region P2P Connection Stats Events

        internal Guid AddNewSendStat(SendPackagesStat sendPackagesStat)
        {
            lock (Lock)
            {
                return SendPackagesCollection.AddNew(sendPackagesStat);
            }
        }

        internal bool IsStatValid(Guid key)
        {
            // Reports false for a key the collector no longer holds.
            return SendPackagesCollection.isStatValid(key);
        }

        internal void RemoveStat(Guid key)
        {
            SendPackagesCollection.RemoveStat(key);
        }

        /// <summary>
        /// The window start is fixed once per period, on the first success. It takes the earliest
        /// stat start, unless the collector is empty or holds an unstarted stat (sentinel minimum),
        /// in which case this send's start is used. With stat A unstarted and stat B started at
        /// 10:00:03, the minimum is the sentinel, so startTime wins.
        /// </summary>
        internal void UpdateSuccess(Guid key, int sizeBytes, int droppedPackets, DateTime startTime, DateTime endTime)
        {
            lock (Lock)
            {
                // set min start time in packages stat collection if it set to min
                if(StatCollectionStartTime == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
                {
                    if (SendPackagesCollection.Any())
                    {
                        // get stat earliest time
                        DateTime value = SendPackagesCollection.GetEarliestTime();
                        if(value == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
                        {
                            StatCollectionStartTime = startTime;
                        }
                        else
                        {
                           StatCollectionStartTime = value;
                        }
                    }
                    else
                    {
                        StatCollectionStartTime = startTime;
                    }
                }

                // always set the end date as the latest completed send data package end date
                // all this stat collection reset after it is uploaded
                StatCollectionEndTime = endTime;

                // The window end was just moved to this send's end, even if an earlier-finishing
                // send arrives later.
                SuccessCount += 1;
                // Runs after the window update, so GetEarliestTime above never sees this send's
                // own start.
                SendPackagesCollection.AddStats(key, sizeBytes, droppedPackets, startTime, endTime);
            }
        }

        public void UpdateFailure(Guid key)
        {
            lock (Lock)
            {
                // Removes the connection's whole stat, including bytes from its earlier successful
                // sends, from this period's totals.
                SendPackagesCollection.RemoveStat(key);

                FailCount += 1;
            }
        }

        #endregion
    }
}
