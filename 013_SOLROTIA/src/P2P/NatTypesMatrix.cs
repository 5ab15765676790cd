/*
 * Holds a fixed 13-by-13 integer table, RelayOrNot, and five named constants. Every entry of the
 * table is one of these constants' values, 1 through 5.
 */
namespace SOLROTIA.P2P
{
    internal static class NatTypesMatrix
    {
        public const int BY_BOTH = 3;
        public const int BY_MEEE = 1;
        public const int BY_YOUU = 2;
        public const int IS_GOOD = 5;
        public const int NO_TALK = 4;
        /// <summary>
        /// Row 0 holds 3 followed by twelve 1s, and column 0 holds 2 except for 3 at rows 0 and 3.
        /// The field is not readonly, so callers can change entries.
        /// </summary>
        public static int[,] RelayOrNot = { { 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }, { 2, 4, 4, 4, 4, 4, 4, 5, 4, 5, 4, 4, 5 }, { 2, 4, 4, 4, 4, 5, 4, 5, 4, 5, 4, 5, 5 }, { 3, 4, 4, 5, 5, 4, 4, 5, 4, 5, 4, 1, 5 }, { 2, 4, 4, 5, 5, 5, 4, 5, 4, 5, 4, 5, 5 }, { 2, 4, 5, 4, 5, 5, 5, 5, 5, 5, 5, 5, 5 }, { 2, 4, 4, 4, 4, 5, 4, 5, 4, 5, 4, 5, 5 }, { 2, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 }, { 2, 4, 4, 4, 4, 5, 4, 5, 5, 5, 5, 5, 5 }, { 2, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 }, { 2, 4, 4, 4, 4, 5, 4, 5, 5, 5, 5, 5, 5 }, { 2, 4, 5, 4, 5, 5, 5, 5, 5, 5, 5, 5, 5 }, { 2, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 } };
    }
}
