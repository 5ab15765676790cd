/*
 * Supplies the fixed folder layout under Lifeboat Restore Working that the restore helpers place
 * on a working drive. Every path is relative, with no leading backslash but with a trailing one,
 * so callers insert a backslash after the drive and append names directly.
 */
using System;

namespace SOLROTIA.FileSystem.LifeboatFileInfo
{
    public static class RestoreAppDirs
    {
        private const String RootRestoreApp = "Lifeboat Restore Working";
        private const string Remote = "Remote";
        private const string BackupDir = "Backup";
        private const string StorageDir = "Storage";
        private const string WorkingDir = "Working";
        private const string ProcessingDir = "Processing";
        private const string OutgoingDir = "Outgoing";
        private const string IncomingDir = "Incoming";
        private const string LocalOnlyRestoreDir = "LocalOnlyRestore";

        /// <summary>
        /// Gets the root of the restore directory.
        /// </summary>
        public static string Root
        {
            // Lifeboat Restore Working\, the parent of every other path here.
            get { return string.Format(@"{0}\",RootRestoreApp); }
        }

        /// <summary>
        /// Gets the incoming.
        /// </summary>
        public static string Incoming
        {
            // Each folder sits directly under Root, e.g. Lifeboat Restore Working\Incoming\.
            get { return string.Format(@"{0}{1}\", Root, IncomingDir); }
        }

        /// <summary>
        /// Gets the outgoing.
        /// </summary>
        public static string Outgoing
        {
            get { return string.Format(@"{0}{1}\", Root, OutgoingDir); }
        }

        /// <summary>
        /// Gets the processing.
        /// </summary>
        public static string Processing
        {
            get { return string.Format(@"{0}{1}\", Root, ProcessingDir); }
        }

        /// <summary>
        /// Gets the storage.
        /// </summary>
        public static string Storage
        {
            get { return string.Format(@"{0}{1}\", Root, StorageDir); }
        }

        /// <summary>
        /// Gets the working.
        /// </summary>
        public static string Working
        {
            get { return string.Format(@"{0}{1}\", Root, WorkingDir); }
        }
    }

}
