using System.Data.SQLite;
using SQLiteErrorCode = System.Data.SQLite.SQLiteErrorCode;

namespace SOLROTIA.Database
{
    public static class SQLiteErrorCodeInterpreter
    {
        /// <summary>
        /// These codes count as a damaged or unusable database file. Every other code, such as Busy
        /// or Locked, is treated as transient.
        /// </summary>
        public static bool IsBadDatabase(SQLiteErrorCode code)
        {
            switch (code)
            {
                case SQLiteErrorCode.Error: // SQL error or missing database
                case SQLiteErrorCode.Corrupt: // The database disk image is malformed
                case SQLiteErrorCode.NotADb: // File opened that is not a database file
                case SQLiteErrorCode.Full: // Insertion failed because database is full
                    return true;

                default:
                    return false;
            }
        }
    }
}
