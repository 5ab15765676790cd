/*
 * Produces the drive-less directory paths under the LANVADEX root for one machine, keyed by its
 * storage GUID. Every path starts and ends with a backslash, so callers can put a drive such as D:
 * in front and append file names directly. The abstract base supplies the per-machine root.
 * LocalOnlyDirs, BackupDirs and RestoreDirs each add their own subtree, and the backup subtree is
 * split into Local and Remote branches.
 */
using System;

namespace SOLROTIA.FileSystem
{
    public abstract class LifeboatDirs
    {
        protected const string LANVADEX = "LifeboatStorage";
        protected const string Local = "Local";
        protected const string Remote = "Remote";

        protected const string BackupDir = "Backup";
        protected const string RestoreDir = "Restore";
        protected const string StorageDir = "Storage";
        protected const string WorkingDir = "Working";

        protected const string ProcessingDir = "Processing";
        protected const string OutgoingDir = "Outgoing";
        protected const string IncomingDir = "Incoming";

        protected const string LocalOnlyStorageDir = "LocalOnlyStorage";
        protected const string LocalOnlyRestoreDir = "LocalOnlyRestore";

        /// <summary>
        /// Set once by the constructor; it is private, so subclasses reach it only through
        /// RootMachineLifeboatDir.
        /// </summary>
        private Guid MachineStorageName
        {
            get;
            set;
        }

        protected LifeboatDirs(Guid machineStorageName)
        {
            MachineStorageName = machineStorageName;
        }

        /// <summary>
        /// A GUID formats with hyphens and no braces, so for machine GUID g this is
        /// \&lt;LANVADEX&gt;\g\.
        /// </summary>
        public string RootMachineLifeboatDir
        {
            get
            {
                return string.Format(@"\{0}\{1}\", LANVADEX, this.MachineStorageName);
            }
        }

        /// <summary>
        /// The same root without the machine segment: \&lt;LANVADEX&gt;\.
        /// </summary>
        public static string GetLifeboatStorageDir()
        {
            return string.Format(@"\{0}\", LANVADEX);
        }
    }

    public class LocalOnlyDirs : LifeboatDirs
    {
        public LocalOnlyDirs(Guid machineStorageName) : base(machineStorageName)
        {
        }

        /// <summary>
        /// For GUID g this is \&lt;LANVADEX&gt;\g\LocalOnlyStorage\; Restore differs only in the
        /// last folder.
        /// </summary>
        public string Storage
        {
            get
            {
                return string.Format(@"{0}{1}\", RootMachineLifeboatDir, LocalOnlyStorageDir);
            }
        }

        public string Restore
        {
            get
            {
                return string.Format(@"{0}{1}\", RootMachineLifeboatDir, LocalOnlyRestoreDir);
            }
        }
    }

    public class BackupDirs : LifeboatDirs
    {
        public BackupDirs(Guid machineStorageName) : base(machineStorageName)
        {
        }

        /// <summary>
        /// Root of the backup subtree; the other backup properties sit two levels beneath it.
        /// </summary>
        public string Root
        {
            get
            {
                return string.Format(@"{0}{1}\", RootMachineLifeboatDir, BackupDir);
            }
        }

        /// <summary>
        /// Backup paths put Local or Remote between Backup and the leaf folder: LocalOutgoing is
        /// \&lt;LANVADEX&gt;\g\Backup\Local\Outgoing\ and RemoteStorage is
        /// \&lt;LANVADEX&gt;\g\Backup\Remote\Storage\.
        /// </summary>
        public string LocalOutgoing
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\", RootMachineLifeboatDir, BackupDir, LifeboatDirs.Local, LifeboatDirs.OutgoingDir);
            }
        }

        public string LocalProcessing
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\", RootMachineLifeboatDir, BackupDir, LifeboatDirs.Local, LifeboatDirs.ProcessingDir);
            }
        }

        public string RemoteProcessing
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\", RootMachineLifeboatDir, BackupDir, LifeboatDirs.Remote, LifeboatDirs.ProcessingDir);
            }
        }

        public string RemoteIncoming
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\", RootMachineLifeboatDir, BackupDir, LifeboatDirs.Remote, LifeboatDirs.IncomingDir);
            }
        }

        public string RemoteStorage
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\", RootMachineLifeboatDir, BackupDir, LifeboatDirs.Remote, LifeboatDirs.StorageDir);
            }
        }

    }

    public class RestoreDirs : LifeboatDirs
    {
        public RestoreDirs(Guid machineStorageName) : base(machineStorageName)
        {
        }

        public string Root
        {
            get
            {
                return string.Format(@"{0}{1}\", RootMachineLifeboatDir, RestoreDir);
            }
        }

        /// <summary>
        /// Restore paths have no Local or Remote level, e.g. \&lt;LANVADEX&gt;\g\Restore\Incoming\.
        /// </summary>
        public string Incoming
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\", RootMachineLifeboatDir, RestoreDir, LifeboatDirs.IncomingDir);
            }
        }

        public string Outgoing
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\", RootMachineLifeboatDir, RestoreDir, LifeboatDirs.OutgoingDir);
            }
        }

        public string Working
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\", RootMachineLifeboatDir, RestoreDir, LifeboatDirs.WorkingDir);
            }
        }
    }

}
