/*
 * Collects transport statistics from many threads into one shared instance and hands them out
 * through read-and-reset calls. Receive sizes and speeds share one lock. The P2P and relay
 * connection counters share another, so an update of one kind never waits on the other. Each
 * GetAndReset method reads and zeroes its values under the same lock, so an update can't land
 * between the read and the reset and be lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Shared.Stats;

namespace SOLROTIA.P2P
{
    /// <summary>
    /// Aggregates transport stats until they are read and reset.
    /// </summary>
    public class P2PTransportProxyStatsAggregator
    {
        // Singleton pattern
        public static P2PTransportProxyStatsAggregator Instance { get { return instance; } }
        static readonly P2PTransportProxyStatsAggregator instance = new P2PTransportProxyStatsAggregator();

        /// <summary>
        /// An explicit static constructor keeps the type from being marked beforefieldinit, so the
        /// instance is built when the class is first used.
        /// </summary>
        static P2PTransportProxyStatsAggregator() { }

        P2PTransportProxyStatsAggregator() 
        {
            KBpsWhileReceivingList = new List<int>();
        }

        object Lock = new object();
        object ReceiveLock = new object();

        public int P2PConnectionCount { get; private set; }
        public int RelayConnectionCount { get; private set; }

        public int TotalSizeBytes { get; private set; }

        public List<int> KBpsWhileReceivingList { get; private set; }

        public bool ContainsStats
        {
            get
            {
                return KBpsWhileReceivingList.Any();
            }
        }

        public void UpdateKBpsWhileReceivingList(int totalSizeBytes, int KBps)
        {
            lock (ReceiveLock)
            {
                this.TotalSizeBytes += totalSizeBytes;
                this.KBpsWhileReceivingList.Add(KBps);
            }
        }

        /// <summary>
        /// Averages the collected speeds and converts the byte total to KB, both rounded by
        /// Convert.ToInt32 to the nearest value with ties to even; for example 3072 bytes with
        /// speeds 100 and 201 give 3 KB and 150 KBps. With no samples the speed is 0.
        /// </summary>
        public ReceivePackageStatsDTO GetAndResetReceiveSpeed()
        {
            int avgSpeed = 0;
            int totalKB = 0;

            lock (ReceiveLock)
            {
                if (this.KBpsWhileReceivingList.Any())
                {
                    avgSpeed = Convert.ToInt32(KBpsWhileReceivingList.Average());
                }
                else
                {
                    avgSpeed = 0;
                }

                totalKB = Convert.ToInt32(this.TotalSizeBytes / 1024.0f);
                this.TotalSizeBytes = 0;
                this.KBpsWhileReceivingList.Clear();
            }

            var result = new ReceivePackageStatsDTO { TotalSizeKB = totalKB, AvgKBpsWhileReceiving = avgSpeed };
            return result;
        }

        public void UpdateP2PCount()
        {
            lock (Lock)
            {
                this.P2PConnectionCount += 1;
            }
        }

        public int GetAndResetP2PCount()
        {
            int result = 0;
            lock (Lock)
            {
                result = this.P2PConnectionCount;
                this.P2PConnectionCount = 0;
            }
            return result;
        }

        public void UpdateRelayCount()
        {
            lock (Lock)
            {
                this.RelayConnectionCount += 1;
            }
        }

        public int GetAndResetRelayCount()
        {
            int result = 0;
            lock (Lock)
            {
                result = this.RelayConnectionCount;
                this.RelayConnectionCount = 0;
            }
            return result;
        }
    }
}
