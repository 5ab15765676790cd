using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Computer
{
    /// <summary>
    /// One of the machine's drives, named by its caption ("C:"), and the engine's folders on it.
    /// Sizes and free space are read from the volume on each call; StorageSize and WorkingSize are
    /// the engine's own figures, kept per volume for every instance of the drive.
    /// </summary>
    public class LifeboatDrive : ILifeboatDrive
    {
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        private static readonly Dictionary<string, long> StorageSizes = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> WorkingSizes = new Dictionary<string, long>();

        public LifeboatDrive(string drive)
        {
            Caption = ToCaption(drive);
        }

        /// <summary>
        /// The drive letter and colon, e.g. "C:".
        /// </summary>
        public string Caption { get; private set; }

        /// <summary>
        /// 8 hex digits, the form the Drives table and the include files key drives by.
        /// </summary>
        public string VolumeSerialNumber
        {
            get { return GetVolumeSerialNumber(Caption); }
        }

        public string FileSystem
        {
            get
            {
                uint serial;
                string fileSystem;
                return ReadVolume(Caption, out serial, out fileSystem) ? fileSystem : string.Empty;
            }
        }

        public bool IsReady
        {
            get
            {
                uint serial;
                string fileSystem;
                return ReadVolume(Caption, out serial, out fileSystem);
            }
        }

        public long ClusterSize
        {
            get { return DiskSpace().ClusterSize; }
        }

        public long Size
        {
            get { return DiskSpace().Size; }
        }

        public long FreeSpaceReal
        {
            get { return DiskSpace().Free; }
        }

        /// <summary>
        /// The free space once the engine's own work in progress on the drive is written.
        /// </summary>
        public long FreeSpaceModified
        {
            get { return FreeSpaceReal - WorkingSize; }
        }

        /// <summary>
        /// What must be freed to keep the backup buffer free on the drive; 0 or less when it is.
        /// </summary>
        public long BytesNeededToFreeBuffer
        {
            get { return IO.Globals.BackupBufferSize - FreeSpaceModified; }
        }

        public bool IsInDangerZone
        {
            get { return BytesNeededToFreeBuffer > 0; }
        }

        /// <summary>
        /// Less than half the buffer is left.
        /// </summary>
        public bool EraseNow
        {
            get { return FreeSpaceReal < IO.Globals.BackupBufferSize / 2; }
        }

        /// <summary>
        /// The bytes this machine stores on the drive for other machines.
        /// </summary>
        public long StorageSize
        {
            get { return GetSize(StorageSizes); }
            set { SetSize(StorageSizes, value); }
        }

        /// <summary>
        /// The bytes of this machine's own backup in progress on the drive (RecalcWorkingSizes).
        /// </summary>
        public long WorkingSize
        {
            get { return GetSize(WorkingSizes); }
            set { SetSize(WorkingSizes, value); }
        }

        public string BackupLocalProcessingDir(Guid machine)
        {
            return Caption + new BackupDirs(machine).LocalProcessing;
        }

        public string BackupLocalOutgoingDir(Guid machine)
        {
            return Caption + new BackupDirs(machine).LocalOutgoing;
        }

        public string BackupRemoteIncomingDir(Guid machine)
        {
            return Caption + new BackupDirs(machine).RemoteIncoming;
        }

        public string BackupRemoteStorageDir(Guid workingMachine)
        {
            return Caption + new BackupDirs(workingMachine).RemoteStorage;
        }

        public string BackupRemoteStorageDir(Guid workingMachine, Guid sourceMachine)
        {
            return BackupRemoteStorageDir(workingMachine) + sourceMachine + "\\";
        }

        public string RestoreWorkingDir(Guid machine)
        {
            return Caption + new RestoreDirs(machine).Working;
        }

        public string RestoreOutgoingDir(Guid machine)
        {
            return Caption + new RestoreDirs(machine).Outgoing;
        }

        public string RestoreAppStorageDir
        {
            get { return Caption + "\\" + SOLROTIA.FileSystem.LifeboatFileInfo.RestoreAppDirs.Storage; }
        }

        public string RestoreAppIncomingDir
        {
            get { return Caption + "\\" + SOLROTIA.FileSystem.LifeboatFileInfo.RestoreAppDirs.Incoming; }
        }

        public string RestoreAppProcessingDir
        {
            get { return Caption + "\\" + SOLROTIA.FileSystem.LifeboatFileInfo.RestoreAppDirs.Processing; }
        }

        /// <summary>
        /// Makes sure the service can write to the machine's folder on this drive.
        /// </summary>
        public void EnsurePermissions(Guid machine)
        {
            try
            {
                DirectoryPermissionsHelper.EnsureDirectoryPermissions(Caption + new BackupDirs(machine).RootMachineLifeboatDir);
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Unable to set the permissions of drive " + Caption, e);
            }
        }

        /// <summary>
        /// The serial number of the volume of a drive ("C:", "c:" or "C:\"), or "" when it cannot
        /// be read.
        /// </summary>
        public static string GetVolumeSerialNumber(string drive)
        {
            uint serial;
            string fileSystem;
            return ReadVolume(ToCaption(drive), out serial, out fileSystem) ? serial.ToString("X8") : string.Empty;
        }

        /// <summary>
        /// The caption of a drive name as the runtime or a path gives it: "C:\" or "c" become "C:".
        /// On a Unix system the root file system stands as drive C:, the name under which
        /// stubs/kernel32 serves it.
        /// </summary>
        internal static string ToCaption(string drive)
        {
            if (drive == "/")
            {
                return "C:";
            }
            if (string.IsNullOrEmpty(drive))
            {
                throw new ArgumentException("A drive is needed.", "drive");
            }
            string caption = drive.Length == 1 ? drive + ":" : drive.Substring(0, 2);
            return caption.ToUpperInvariant();
        }

        private static bool ReadVolume(string caption, out uint serial, out string fileSystem)
        {
            StringBuilder fileSystemName = new StringBuilder(64);
            uint maximumComponentLength, flags;
            bool read = GetVolumeInformation(caption + "\\", null, 0, out serial, out maximumComponentLength, out flags, fileSystemName, fileSystemName.Capacity);
            fileSystem = fileSystemName.ToString();
            return read;
        }

        private struct Space
        {
            internal long ClusterSize;
            internal long Size;
            internal long Free;
        }

        private Space DiskSpace()
        {
            uint sectorsPerCluster, bytesPerSector, freeClusters, totalClusters;
            if (!Win32.GetDiskFreeSpace(Caption + "\\", out sectorsPerCluster, out bytesPerSector, out freeClusters, out totalClusters))
            {
                throw new Exceptions.DriveNotReadyException();
            }
            long cluster = (long)sectorsPerCluster * bytesPerSector;
            return new Space { ClusterSize = cluster, Size = cluster * totalClusters, Free = cluster * freeClusters };
        }

        private long GetSize(Dictionary<string, long> sizes)
        {
            string key = VolumeSerialNumber;
            lock (sizes)
            {
                long size;
                return sizes.TryGetValue(key, out size) ? size : 0;
            }
        }

        private void SetSize(Dictionary<string, long> sizes, long value)
        {
            string key = VolumeSerialNumber;
            lock (sizes)
            {
                sizes[key] = value;
            }
        }
    }
}
