/*
 * Byte-backed file state codes with explicit, non-contiguous numeric values.
 */
namespace SOLROTIA.Shared
{
    public enum FileState : byte
    {
        Principle = 1,
        Deleted = 2,
        Modified = 3,
        Excluded = 8,
        Unavailable = 11,
    }
}
