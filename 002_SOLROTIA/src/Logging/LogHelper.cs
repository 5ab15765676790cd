namespace SOLROTIA.Logging
{
    /// <summary>
    /// Log keys chosen for a kind of message rather than an area.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// The key for tracing a long job's progress and failures.
        /// </summary>
        public static LogKey TraceKey
        {
            get { return LogKey.Debug; }
        }
    }
}
