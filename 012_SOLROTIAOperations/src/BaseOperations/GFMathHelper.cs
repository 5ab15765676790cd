/*
 * Implements multiplication and division in the 256-element Galois field using log and antilog
 * tables plus a full 256×256 product table. Init must run before MultOverGF, DivOverGF or
 * MultOverGFActual are used. NeedsInit reports whether that has happened yet.
 */
using System;

namespace SOLROTIA.Operations.BaseOperations
{
    public static class GFMathHelper
    {
        #region Galois Stuff

        public static bool NeedsInit()
        {
            return iLog == null;
        }

        /// <summary>
        /// The log tables are built first because the product table is filled by calling
        /// MultOverGFActual, which reads them.
        /// </summary>
        public static void Init()
        {
            GenerateLogTables();
            GenerateMultLookupTable();
        }

        const int MaxValueFor8Bit = 256;

        private static byte[] Log;
        private static byte[] iLog;

        /// <summary>
        /// Indexed as [a][b] with both values in 0..255. It holds every product, so MultOverGF is a
        /// plain lookup.
        /// </summary>
        private static byte[][] MultLookUp;

        private static void GenerateMultLookupTable()
        {
            MultLookUp = new byte[MaxValueFor8Bit][];

            for (int i = 0; i < MaxValueFor8Bit; i++)
            {
                MultLookUp[i] = new byte[MaxValueFor8Bit];
            }


            for (int x = 0; x < MaxValueFor8Bit; x++)
            {
                for (int y = 0; y < MaxValueFor8Bit; y++)
                {
                    MultLookUp[x][y] = (byte)MultOverGFActual(x, y);
                }
            }
        }

        /// <summary>
        /// Arguments outside 0..255 raise IndexOutOfRangeException, which is rethrown.
        /// </summary>
        public static byte MultOverGF(int a, int b)
        {
            try
            {
            return MultLookUp[a][b];
            }
            catch (IndexOutOfRangeException)
            {
                Console.WriteLine();
                throw;
            }
        }

        public static int MultOverGFActual(int a, int b)
        {
            if (a == 0 || b == 0)
                return 0;

            // Exponents add modulo 255. For example, a=2 and b=128 give Log values 1+7=8, and
            // iLog[8] is 29.
            int sum = Log[a] + Log[b];
            if (sum >= 255)
                sum -= 255;
            return iLog[sum];
        }

        public static int DivOverGF(int a, int b)
        {
            if (a == 0)
                return 0;
            if (b == 0)
                throw new DivideByZeroException(); // this shouldn't happen

            // Exponents subtract modulo 255, so a negative difference wraps by adding 255.
            int sum = Log[a] - Log[b];
            if (sum < 0)
                sum += 255;
            return iLog[sum];
        }

        private static void GenerateLogTables()
        {
            int primPoly = 0;
            int fieldSize = 0;

            primPoly = 285;

            fieldSize = MaxValueFor8Bit;
            Log = new byte[fieldSize];
            iLog = new byte[fieldSize];

            int b = 1;
            // b starts at 1 and doubles each step. When it reaches 256 it is XORed with primPoly,
            // so step 8 gives 256^285=29. Entries iLog[0..254] and Log[1..255] are filled, and
            // Log[0] stays unused.
            for (int log = 0; log < fieldSize - 1; log++)
            {
                Log[b] = (byte)log;
                iLog[log] = (byte)b;
                b <<= 1;

                if ((b & fieldSize) != 0)
                    b ^= primPoly;
            }
        }
        #endregion
    }
}
