/*
 * Scans one folder on each drive it is given for files matching a pattern. It reports the first
 * file whose backup record shows a size above 10485760 bytes, exposing that file's storage name
 * and drive letter.
 */
using SOLROTIA.IO;

namespace SOLROTIA.Common.ILogicalDriveWorkers
{
    public class LargeFileInProgressChecker : SOLROTIA.Common.Computer.ILifeboatDriveWorker
    {
        public string StorageName
        {
            get;
            private set;
        }
        public string Drive
        {
            get;
            private set;
        }

        private string DirectoryToSearch = string.Empty;
        private string SearchPattern = string.Empty;

        public LargeFileInProgressChecker(string subDirectoryToSearch, string searchPattern)
        {
            DirectoryToSearch = subDirectoryToSearch;
            SearchPattern = searchPattern;
        }

        public bool DoDriveWork(SOLROTIA.Common.Computer.LifeboatDrive ld)
        {
            // The caption and the subdirectory are joined with no separator added. The method
            // returns true whether or not a file was found.
            FindFile(string.Format("{0}{1}", ld.Caption, DirectoryToSearch), SearchPattern, ld.Caption);
            return true;
        }

        private void FindFile(string path, string searchPattern, string driveLetter)
        {
            Database.Backup.Record.ClientSourceFile sourceRecord = null;
            foreach (string foundFile in Directory.GetFiles(path, searchPattern))
            {
                // Any exception raised while checking one file is swallowed, and the next file is
                // tried.
                try
                {
                    Logging.LANVADEXLogger.Debug(Logging.LogKey.DriveWorker, "Found a file " + foundFile);
                    // The storage name is the file name up to its first dot, so abc.part.tmp is
                    // looked up as abc.
                    string storageName = Path.GetFileName(foundFile).Split('.')[0];
                    sourceRecord = Database.Backup.Record.ClientSourceFile.SelectByStorageName(storageName, null);
                    if (sourceRecord.SizeBytes > 10485760L)
                    {
                        this.StorageName = storageName;
                        this.Drive = driveLetter;
                        Database.ClientSourceFilePool.Free(sourceRecord);
                        // The first large match ends the scan. The record is returned to
                        // ClientSourceFilePool on both paths.
                        break;
                    }

                    Database.ClientSourceFilePool.Free(sourceRecord);
                }
                catch
                {
                }
            }
        }
    }
}
