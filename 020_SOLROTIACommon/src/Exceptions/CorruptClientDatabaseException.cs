using System;

namespace SOLROTIA.Common.Exceptions
{
    /// <summary>
    /// A client database (Backup or Frags) that SQLite reports as damaged; MasterEngine pauses
    /// and rebuilds the database of DatabaseType.
    /// </summary>
    public class CorruptClientDatabaseException : Exception
    {
        public CorruptClientDatabaseException(Type databaseType)
            : base(string.Format("The {0} database is corrupt.", databaseType.Name))
        {
            DatabaseType = databaseType;
        }

        public Type DatabaseType { get; private set; }
    }

    public class CorruptClientDBEventArgs : EventArgs
    {
        public CorruptClientDBEventArgs(CorruptClientDatabaseException exception)
        {
            DatabaseType = exception.DatabaseType;
        }

        public Type DatabaseType { get; private set; }
    }
}
