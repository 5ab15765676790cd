using System;

namespace SOLROTIA.P2P.Stats
{
    public static class StatsHelper
    {
        /// <summary>
        /// Calc speed in bytes per second
        /// </summary>
        /// <param name="start">start</param>
        /// <param name="end">end</param>
        /// <param name="sizeBytes">size in bytes</param>
        public static int CalcBps(DateTime start, DateTime end, long sizeBytes)
        {
            // Equal times throw as well, so callers must ensure a non-zero span.
            if (end <= start)
            {
                throw new ArgumentException(string.Format("Start date must be before end date. Start: {0} End: {1}", start.ToLongTimeString(), end.ToLongTimeString()));
            }

            return CalcBps(Convert.ToInt64(end.Subtract(start).TotalMilliseconds), sizeBytes);
        }

        /// <summary>
        /// Calc speed in bytes per second
        /// </summary>
        /// <param name="milliSeconds">time interval in milli seconds</param>
        /// <param name="sizeBytes">size in bytes</param>
        public static int CalcBps(long milliSeconds, long sizeBytes)
        {
            // Milliseconds of zero throws DivideByZeroException; results above Int32.MaxValue
            // throw OverflowException. Example: 2048 bytes over 500 ms gives 4096.
            return Convert.ToInt32(sizeBytes * 1000L / milliSeconds);
        }

        /// <summary>
        /// Converts bytes to kilo bytes
        /// </summary>
        /// <param name="sizeBytesPerSecond">size in bytes per second</param>
        public static int CalcKBps(long sizeBytesPerSecond)
        {
            // Integer division truncates: 2047 gives 1.
            return Convert.ToInt32(sizeBytesPerSecond / 1024L);
        }

        /// <summary>
        /// Calc speed in kilo bytes per second
        /// </summary>
        /// <param name="start">start</param>
        /// <param name="end">end</param>
        /// <param name="sizeBytes">size in bytes</param>
        public static int CalcKBps(DateTime start, DateTime end, long sizeBytes)
        {
            // Truncates twice: bytes per second first, then KB. Example: 1,000,000 bytes over 1000
            // ms gives 1,000,000 then 976.
            return CalcBps(start, end, sizeBytes) / 1024;
        }

        /// <summary>
        /// Calc speed in kilo bytes per second
        /// </summary>
        /// <param name="milliSeconds">time interval in milli seconds</param>
        /// <param name="sizeBytes">size in bytes</param>
        public static int CalcKBps(long milliSeconds, long sizeBytes)
        {
            return CalcBps(milliSeconds, sizeBytes) / 1024;
        }
    }
}
