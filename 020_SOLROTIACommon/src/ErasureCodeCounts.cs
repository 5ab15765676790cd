using System.Linq;

namespace SOLROTIA.Common
{
    /// <summary>
    /// How many source and erasure frags a file of a length range is cut into.
    /// </summary>
    public class ErasureCodeCount2
    {
        public ErasureCodeCount2(long fileLengthLowerLimit, long fileLengthUpperLimit, int sourceCount, int erasureCount)
        {
            FileLengthLowerLimit = fileLengthLowerLimit;
            FileLengthUpperLimit = fileLengthUpperLimit;
            SourceCount = sourceCount;
            ErasureCount = erasureCount;
        }

        public long FileLengthLowerLimit { get; private set; }

        public long FileLengthUpperLimit { get; private set; }

        public int SourceCount { get; private set; }

        public int ErasureCount { get; private set; }
    }

    /// <summary>
    /// The erasure code table: 20 source and 30 erasure frags, the counts the Backup database
    /// assumes for a file that has none recorded.
    /// </summary>
    public static class ErasureCodeCounts
    {
        private static readonly ErasureCodeCount2[] Table = { new ErasureCodeCount2(0, long.MaxValue, 20, 30) };

        public static ErasureCodeCount2[] Values
        {
            get { return Table; }
        }

        /// <summary>
        /// The most frags one file is cut into, and so the number of outgoing drop boxes.
        /// </summary>
        public static int MaxFragsPossible
        {
            get { return Table.Max(c => c.SourceCount + c.ErasureCount); }
        }
    }
}
