using System;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// A file as the backup selector's folder list shows it, with its backup state.
    /// </summary>
    public class FileInfo : IFileSystemInfo
    {
        public FileInfo(string driveVSN, string fullPath)
        {
            DriveVSN = driveVSN;
            FullPath = fullPath;
        }

        public string Name { get { return System.IO.Path.GetFileName(FullPath); } }
        public string Drive { get { return FullPath.Substring(0, 2); } }
        public string DriveVSN { get; private set; }
        public string FullPath { get; private set; }
        public DateTime ModifiedDate { get; set; }
        public double Size { get; set; }
        public bool IsIncluded { get; set; }
        public bool IsEligible { get; set; }
        public bool IsAncestorIncluded { get; set; }
        public bool IsProtected { get; set; }
        public bool IsUnprotectable { get; set; }

        /// <summary>
        /// A file is affected by its own inclusion only.
        /// </summary>
        public bool IsAffected { get { return IsIncluded; } }
    }
}
