/*
 * Bundles one log call's key, text, optional exception and stack-trace flag into the object
 * LANVADEXLogger passes to NLog; the constructors chain, each setting one more field.
 */
namespace SOLROTIA.Logging
{
    using System;

    class LogEntry
    {
        public LogKey EventKey { get; set; }

        public string ExtraData { get; set; }

        public Exception OccuringException { get; set; }

        public bool IncludeStackTrace { get; set; }

        public LogEntry(LogKey eventKey, string extraData)
        {
            EventKey = eventKey;
            ExtraData = extraData;
        }

        public LogEntry(LogKey eventKey, string extraData, Exception ex)
            : this(eventKey, extraData)
        {
            this.OccuringException = ex;
        }

        /// <summary>
        /// Only the Error and Fatal overloads that take includeStackTrace use this constructor; in
        /// every other entry the flag stays false.
        /// </summary>
        public LogEntry(LogKey eventKey, string extraData, Exception ex, bool includeStackTrace)
            : this(eventKey, extraData, ex)
        {
            this.IncludeStackTrace = includeStackTrace;
        }
    }
}
