namespace SOLROTIA.Database
{
    using SOLROTIA.Database;

    /// <summary>
    /// Static class to group database tasks
    /// </summary>
    public static class BackupDatabaseGroup
    {
        /// <summary>
        /// Resets the databases.
        /// </summary>
        public static void ResetDatabases()
        {
            // Each database is deleted before it is recreated, so the new file starts empty. The
            // pairs run in sequence, and a failure stops the later resets.
            BackupDatabase.DeleteDatabase();
            BackupDatabase.CreateDatabase();

            FragsDatabase.DeleteDatabase();
            FragsDatabase.CreateDatabase();

            LineageDatabase.DeleteDatabase();
            LineageDatabase.CreateDatabase();
        }
    }
}
