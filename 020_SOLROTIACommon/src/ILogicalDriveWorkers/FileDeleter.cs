using System;
using System.Linq;
using SOLROTIA.Common.Computer;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.ILogicalDriveWorkers
{
    /// <summary>
    /// Deletes the files matching a pattern in one folder (given without its drive) on each drive.
    /// </summary>
    public class FileDeleter : ILifeboatDriveWorker
    {
        private readonly string _directory;
        private readonly string _searchPattern;

        public FileDeleter(string directoryWithoutDrive, string searchPattern)
        {
            _directory = directoryWithoutDrive;
            _searchPattern = searchPattern;
        }

        public bool DoDriveWork(LifeboatDrive ld)
        {
            string path = ld.Caption + _directory;
            if (IO.Directory.Exists(path))
            {
                foreach (string file in IO.Directory.GetFiles(path, _searchPattern).ToList())
                {
                    try
                    {
                        IO.File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        LANVADEXLogger.Warn(LogKey.DriveWorker, "Unable to delete " + file, e);
                    }
                }
            }
            return true;
        }
    }
}
