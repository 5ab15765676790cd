using System;

namespace SOLROTIA.Database
{
    public static class SqliteDateExtension
    {
        /// <summary>
        /// Convert a Datetime to a sqlite valid string
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static string ToSqliteDateString(this DateTime date)
        {
            // Uses the format SQLite date functions expect. It drops fractional seconds and any
            // time zone, and converts no time zone.
            return date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

    }
}
