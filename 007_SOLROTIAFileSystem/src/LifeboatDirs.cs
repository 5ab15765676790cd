/*
 * Builds the drive-less directory paths under which one machine's backup, restore and local-only
 * data are kept. The abstract base holds the machine Guid and forms the root
 * \LifeboatStorage\{Guid}\. Each subclass appends fixed folder names to that root on every
 * property read. Every path starts and ends with a backslash, so a caller can prefix a drive such
 * as C: and append a file name directly, as BackupFileHelper does.
 */
using System;

namespace SOLROTIA.FileSystem
{
    /// <summary>
    /// A class whose job is to keep track of the directory paths of the various 
    /// local and remote staging areas.
    /// </summary>
    public abstract class LifeboatDirs
    {
        /// <summary>
        /// Top folder shared by all machines; every other path in these classes sits under it.
        /// </summary>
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
        /// Set only by the constructor. The Guid is written in its default hyphenated form when it
        /// becomes a folder name.
        /// </summary>
        private Guid MachineStorageName { get; set; }

        protected LifeboatDirs(Guid machineStorageName)
        {
            MachineStorageName = machineStorageName;
        }

        /// <summary>
        /// Gets the root machine lifeboat dir.
        /// </summary>
        public string RootMachineLifeboatDir
        {
            get
            {
                // Gives \LifeboatStorage\{Guid}\ with both a leading and a trailing backslash.
                // Subclasses append folder names directly after the trailing one.
                return string.Format(@"\{0}\{1}\", LANVADEX, MachineStorageName);
            }
        }

        /// <summary>
        /// Storage root common to every machine, with no machine Guid: \LifeboatStorage\.
        /// </summary>
        public static string GetLifeboatStorageDir()
        {
            return string.Format(@"\{0}\", LANVADEX);
        }
    }
    
    /// <summary>
    /// Manages the local-only storage and restore directories.
    /// </summary>
    public class LocalOnlyDirs : LifeboatDirs
    {
        public LocalOnlyDirs(Guid machineStorageName)
            : base(machineStorageName)
        {
        }

        /// <summary>
        /// Gets the storage.
        /// </summary>
        public string Storage
        {
            // Gives \LifeboatStorage\{Guid}\LocalOnlyStorage\. Restore below differs only in the
            // last folder name.
            get { return string.Format(@"{0}{1}\", this.RootMachineLifeboatDir, LocalOnlyStorageDir); }
        }

        /// <summary>
        /// Gets the restore storage.
        /// </summary>
        public string Restore
        {
            get { return string.Format(@"{0}{1}\", this.RootMachineLifeboatDir, LocalOnlyRestoreDir); }
        }
    }

    /// <summary>
    /// Manages the local and remote backup directories.
    /// </summary>
    public class BackupDirs : LifeboatDirs
    {
        public BackupDirs(Guid machineStorageName)
            : base(machineStorageName)
        {
        }

        /// <summary>
        /// Gets the backup dir for this system.
        /// </summary>
        public string Root
        {
            get
            {
                // \LifeboatStorage\{Guid}\Backup\, the parent of both the Local and Remote
                // branches below.
                return string.Format(@"{0}{1}\",
                    this.RootMachineLifeboatDir,
                    BackupDir);
            }
        }

        /// <summary>
        /// Gets the local outgoing.
        /// </summary>
        public string LocalOutgoing
        {
            get
            {
                // The Local side holds Outgoing and Processing, e.g.
                // \LifeboatStorage\{Guid}\Backup\Local\Outgoing\. BackupFileHelper uses this as
                // its outgoing directory.
                return string.Format(@"{0}{1}\{2}\{3}\",
                    this.RootMachineLifeboatDir,
                    BackupDir,
                    Local,
                    OutgoingDir);
            }
        }

        /// <summary>
        /// Gets the local processing.
        /// </summary>
        public string LocalProcessing
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\",
                    this.RootMachineLifeboatDir,
                    BackupDir,
                    Local,
                    ProcessingDir);
            }
        }

        /// <summary>
        /// Gets the remote processing.
        /// </summary>
        public string RemoteProcessing
        {
            get
            {
                // The Remote side holds Processing, Incoming and Storage, kept apart from the
                // Local folders of the same names.
                return string.Format(@"{0}{1}\{2}\{3}\",
                    this.RootMachineLifeboatDir,
                    BackupDir,
                    Remote,
                    ProcessingDir);
            }
        }

        /// <summary>
        /// Gets the remote incoming.
        /// </summary>
        public string RemoteIncoming
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\",
                    this.RootMachineLifeboatDir,
                    BackupDir,
                    Remote,
                    IncomingDir);
            }
        }

        /// <summary>
        /// Gets the remote storage.
        /// </summary>
        public string RemoteStorage
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\{3}\",
                    this.RootMachineLifeboatDir,
                    BackupDir,
                    Remote,
                    StorageDir);
            }
        }
    }

    /// <summary>
    /// Restore paths have no Local or Remote level: Incoming, Outgoing and Working sit directly
    /// under \LifeboatStorage\{Guid}\Restore\.
    /// </summary>
    public class RestoreDirs : LifeboatDirs
    {
        public RestoreDirs(Guid machineStorageName)
            : base(machineStorageName)
        {
        }

        public string Root
        {
            get
            {
                return string.Format(@"{0}{1}\",
                   this.RootMachineLifeboatDir,
                   RestoreDir);
            }
        }

        public string Incoming
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\",
                    this.RootMachineLifeboatDir,
                    RestoreDir,
                    IncomingDir);
            }
        }

        public string Outgoing
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\",
                    this.RootMachineLifeboatDir,
                    RestoreDir,
                    OutgoingDir);
            }
        }

        public string Working
        {
            get
            {
                return string.Format(@"{0}{1}\{2}\",
                    this.RootMachineLifeboatDir,
                    RestoreDir,
                    WorkingDir);
            }
        }
    }
}
