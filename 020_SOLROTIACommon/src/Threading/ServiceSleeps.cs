namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// Milliseconds a scanner rests between batches, so it does not load the machine.
    /// </summary>
    public enum ServiceSleeps
    {
        DeleteRenameMoveMonitor = 500
    }
}
