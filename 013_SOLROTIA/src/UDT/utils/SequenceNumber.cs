using System;

namespace SOLROTIA.UDT.utils
{
    /// <summary>
    /// Represent a 31-bit sequence number in UDT/UDP packet.
    /// 
    /// Two sequence numbers whose distance is at least maxOffset are treated as wrapped.
    /// </summary>
    internal class SequenceNumber
    {
        /// <summary>
        /// 2^30 - 1, about half the 31-bit space. Distances at or beyond it are treated as a wrap.
        /// </summary>
        const int maxOffset = (1 << 30) - 1;
        const int maxSequenceNo = 0x7fffffff;

        // Return (seq1 - seq2), which can be negative
        public static int Compare(int seq1, int seq2)
        {
            // When wrapped, the sign is flipped: Compare(0x7fffffff, 0) gives -0x7fffffff, which
            // is negative, so 0 counts as newer.
            return (Math.Abs(seq1 - seq2) < maxOffset ? seq1 - seq2 : seq2 - seq1);
        }

        /* Returns the count of sequence numbers from seq1 to seq2, inclusive
		 * */
        public static int Length(int seq1, int seq2)
        {
            // Counts across the wrap, e.g. Length(0x7fffffff, 0) = 2.
            return (seq1 <= seq2 ? seq2 - seq1 + 1 : seq2 - seq1 + maxSequenceNo + 2);
        }

        /* Returns seq2 - seq1
		 * */
        public static int SeqOffset(int seq1, int seq2)
        {
            if (Math.Abs(seq1 - seq2) < maxOffset)
                return seq2 - seq1;

            if (seq1 < seq2)
                return seq2 - seq1 - maxSequenceNo - 1;

            // For example, SeqOffset(0x7fffffff, 0) = 1.
            return seq2 - seq1 + maxSequenceNo + 1;
        }

        public static int Increment(int seq)
        {
            return (seq == maxSequenceNo ? 0 : seq + 1);
        }

        public static int Decrement(int seq)
        {
            return (seq == 0 ? maxSequenceNo : seq - 1);
        }

        /// <summary>
        /// The result is in 1..2^30-1 and never 0. Each call builds a new Random, so calls made in
        /// quick succession can repeat the same value.
        /// </summary>
        public static int Random()
        {
            Random rand = new Random();
            return 1 + rand.Next(maxOffset);
        }
    }
}
