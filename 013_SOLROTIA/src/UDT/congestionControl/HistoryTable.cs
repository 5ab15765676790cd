/*
 * Tracks one-way delay samples for delay-based congestion control. It keeps a base delay, the
 * smallest sample seen, and the last three queuing delays measured above that base. The base comes
 * from 13 slots. The current slot keeps the minimum of its period and moves on once more than 60
 * seconds have passed, so old minima drop out after 13 moves. GetValue returns the smallest of the
 * last three delays. All comparisons use wrapping unsigned arithmetic, so values that cross 2^32
 * still compare in order.
 */
using System.Linq;
using SOLROTIA.UDT.utils;
using SOLROTIA.P2P;

namespace SOLROTIA.UDT.congestionControl
{
    class HistoryTable
    {
        const int CurDelaySize = 3;
        const int DelayBaseHistorySize = 13;
        uint delayBase;
        uint[] curDelayHistory;
        uint[] delayBaseHistory;
        int curDelayIndex;
        int delayBaseIndex;
        int delayBaseTime;
        bool delayBaseInited;
        P2PLogger logger;
        public HistoryTable(P2PLogger _logger)
        {
            logger = _logger;
            delayBaseInited = false;
            delayBase = 0;
            curDelayIndex = 0;
            delayBaseIndex = 0;
            delayBaseTime = HiResTimer.MilliSeconds;
            curDelayHistory = new uint[CurDelaySize];
            for (int i = 0; i < CurDelaySize; i++)
            {
                // Unfilled slots start at uint.MaxValue, so they never win the minimum. Before any
                // sample, GetValue returns uint.MaxValue.
                curDelayHistory[i] = uint.MaxValue;
            }
            delayBaseHistory = new uint[DelayBaseHistorySize];
        }

        /// <summary>
        /// Moves every base slot and the current base by the same amount; the recent delays are
        /// relative values and are left unchanged.
        /// </summary>
        public void Shift(uint offset)
        {
            for (int k = 0; k < delayBaseHistory.Length; k++)
            {
                delayBaseHistory[k] += offset;
            }
            delayBase += offset;
        }

        public void AddSample(uint sample)
        {
            // The first sample seeds every base slot, so the first delay comes out as zero.
            if (!delayBaseInited)
            {
                delayBaseInited = true;
                for (int i = 0; i < delayBaseHistory.Length; i++)
                {
                    delayBaseHistory[i] = sample;
                }
                delayBase = sample;
            }

            if (WrappingCompareLess(sample, delayBaseHistory[delayBaseIndex]))
            {
                delayBaseHistory[delayBaseIndex] = sample;
            }
            if (WrappingCompareLess (sample, delayBase))
            {
                delayBase = sample;
            }

            // The base was just lowered to at most the sample, so the unsigned difference is the
            // queuing delay. Example: base 40 and sample 65 give 25.
            uint delay = sample - delayBase;
            curDelayHistory[curDelayIndex] = delay;
            curDelayIndex = (curDelayIndex + 1) % (CurDelaySize);

            logger.DebugLog(P2PLogger.LogLevel.VERBOSE, 
                            "sample: " + sample + " delaybase " + delayBase + " delay " + delay);

            if (HiResTimer.TimeElapseInSeconds(delayBaseTime) > 60)
            {
                delayBaseTime = HiResTimer.MilliSeconds;
                delayBaseIndex = (delayBaseIndex + 1) % DelayBaseHistorySize;
                // The new slot starts from the current sample, overwriting whatever minimum that
                // slot held 13 periods ago.
                delayBaseHistory[delayBaseIndex] = sample;
                delayBase = delayBaseHistory[0];
                for (int k = 0; k < delayBaseHistory.Length; k++)
                {
                    if (WrappingCompareLess(delayBaseHistory[k], delayBase))
                    {
                        delayBase = delayBaseHistory[k];
                    }
                }
            }
        }

        public uint GetValue()
        {
            return curDelayHistory.Min(); // here we use the min over the average
        }

        /// <summary>
        /// Treats lhs as less when the backward distance is the shorter one. Example: 5 against 10
        /// gives d2 = 5 and a huge d1, so the result is true. 1 against uint.MaxValue gives d1 = 2
        /// and d2 = MaxValue - 1, so 1 counts as later.
        /// </summary>
        private static bool WrappingCompareLess(uint lhs, uint rhs)
        {
            uint d1 = lhs - rhs;
            uint d2 = rhs - lhs;
            return d2 < d1;
        }

    }
}
