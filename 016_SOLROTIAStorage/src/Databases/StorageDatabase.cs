using SOLROTIA.Common.Computer;
using SOLROTIA.IO;

namespace SOLROTIA.Storage.Databases
{
    /// <summary>
    /// The older single database per source machine and drive, kept until Converter has moved its
    /// frags into the warehouse. It sits beside the source machine's dictionary, in the working
    /// machine's remote storage folder.
    /// </summary>
    public static class StorageDatabase
    {
        public const string Extension = ".db";

        public static string GetDBFilePath(DBIdentifier dbID)
        {
            return Path.Combine(new LifeboatDrive(dbID.Drive).BackupRemoteStorageDir(dbID.WorkingMachine), dbID.MachineStorageName.ToString()) + Extension;
        }

        public static void DeleteDatabase(DBIdentifier dbID)
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(GetDBFilePath(dbID));
        }
    }
}
