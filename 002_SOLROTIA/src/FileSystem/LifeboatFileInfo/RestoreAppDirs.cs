/*
 * Supplies relative folder paths, not tied to any machine, under one RootRestoreApp folder for the
 * restore working area. Unlike the per-machine paths in LifeboatDirs, these have no leading
 * backslash, so callers insert one between drive and path, as RestoreChunkInfo and RestoreFileInfo
 * do with {0}\\{1}. Each path ends in a backslash.
 */
namespace SOLROTIA.FileSystem.LifeboatFileInfo
{
    public static class RestoreAppDirs
    {
        private const string RootRestoreApp = "Lifeboat Restore Working";
        private const string Remote = "Remote";
        private const string BackupDir = "Backup";
        private const string StorageDir = "Storage";
        private const string WorkingDir = "Working";
        private const string ProcessingDir = "Processing";
        private const string OutgoingDir = "Outgoing";
        private const string IncomingDir = "Incoming";
        private const string LocalOnlyRestoreDir = "LocalOnlyRestore";

        /// <summary>
        /// Every other property builds on this one; Incoming, for example, is
        /// &lt;RootRestoreApp&gt;\Incoming\.
        /// </summary>
        public static string Root
        {
            get
            {
                return string.Format(@"{0}\", RootRestoreApp);
            }
        }

        public static string Incoming
        {
            get
            {
                return string.Format(@"{0}{1}\", RestoreAppDirs.Root, RestoreAppDirs.IncomingDir);
            }
        }

        public static string Outgoing
        {
            get
            {
                return string.Format(@"{0}{1}\", RestoreAppDirs.Root, RestoreAppDirs.OutgoingDir);
            }
        }

        /// <summary>
        /// RestoreFileInfo and RestoreChunkInfo split this folder further, per file and per chunk.
        /// </summary>
        public static string Processing
        {
            get
            {
                return string.Format(@"{0}{1}\", RestoreAppDirs.Root, RestoreAppDirs.ProcessingDir);
            }
        }

        public static string Storage
        {
            get
            {
                return string.Format(@"{0}{1}\", RestoreAppDirs.Root, RestoreAppDirs.StorageDir);
            }
        }

        public static string Working
        {
            get
            {
                return string.Format(@"{0}{1}\", RestoreAppDirs.Root, RestoreAppDirs.WorkingDir);
            }
        }
    }
}
