/*
 * Provides a millisecond int clock built from Stopwatch ticks, counted from when the static fields
 * are initialized, so values start near zero.
 */
using System.Diagnostics;

namespace SOLROTIA.UDT.utils
{
    public static class HiResTimer
    {
        private static double _frequency = Stopwatch.Frequency / 1e6;
        private static long startingTS = Stopwatch.GetTimestamp();

        /// <summary>
        /// Return ms
        /// </summary>
        public static int MilliSeconds
        {
            // _frequency is ticks per microsecond. For example, 10,000,000 ticks at 10 MHz gives
            // 1,000,000 µs, which is 1000 ms.
            get { return (int)((Stopwatch.GetTimestamp() - startingTS) / _frequency / 1000.0); }
        }

        public static int TimeElapseInSeconds(int start)
        {
            // Integer division truncates, so 1999 ms counts as 1 second.
            return (MilliSeconds - start) / 1000;
        }

        public static int TimeElapseInMillSeconds(int start)
        {
            return (MilliSeconds - start);
        }
    }
}
