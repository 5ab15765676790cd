/*
 * States a restore request can be in, and whether a restore is partial or full, with fixed numeric
 * values.
 */
namespace SOLROTIA.Restore
{
    public enum RestoreRequestState
    {
        Incomplete = 0,
        Pending = 1,
        InProgress = 2,
        Complete = 3,
        Failed = 4,
        Canceled = 5,
        SentToClient=6
    }

    public enum RestoreTypes
    {
        Null = 0,
        Partial = 1,
        Full = 2,
    }
}
