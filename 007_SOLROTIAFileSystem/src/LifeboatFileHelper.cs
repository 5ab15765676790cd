/*
 * Turns a file's storage Guid into full paths for its jacket, contents and fragment files, and
 * searches directories for existing fragments. WorkingFileHelper joins a drive, set through
 * WorkingDrive, with drive-less directory strings that subclasses assign in their constructors, so
 * a path is complete only after both are set. Files are named {Guid}.{chunk}.{frag}.Jacket, where
 * frag 0 is the base chunk. BackupFileHelper takes its directories from BackupDirs, and
 * RestoreChunkInfo builds per-chunk restore paths from RestoreAppDirs.
 */
using System;
using System.Collections.Generic;

using SOLROTIA.IO;
using SOLROTIA.FileSystem.LifeboatFileInfo;

namespace SOLROTIA.FileSystem
{
    public class WorkingFileHelper
    {
        /// <summary>
        /// Guid of the stored file, used as the leading part of every file name built here.
        /// </summary>
        public readonly Guid StorageName;


        public EncryptionType EncryptionType
        {
            get { return _encryptionType; }
            set { _encryptionType = value; }
        }
        private EncryptionType _encryptionType = EncryptionType.DotNetRijndael;


        /// <summary>
        /// Empty until WorkingDrive is assigned, so every directory property starts without a drive
        /// until then.
        /// </summary>
        private string propWorkingDrive = "";
        public WorkingFileHelper(Guid fileStorageName)
        {
            StorageName = fileStorageName;
        }


        public string WorkingDrive
        {
            get { return propWorkingDrive; }
            // Keeps only a drive letter and colon: C becomes C:, and C:\data becomes C:. An empty
            // value throws, and a null value fails on its Length.
            set
            {
                if (value.Length == 0) throw new ArgumentOutOfRangeException("The working drive letter must have length greater than 0");
                if (value.Length == 1) propWorkingDrive = value + ":";
                else propWorkingDrive = value.Substring(0, 2);
            }
        }

        /// <summary>
        /// Subclasses assign these in their constructors, and only this class reads them. An unset
        /// one is null, which string.Format writes as an empty string, so the matching directory
        /// becomes just the drive.
        /// </summary>
        protected string LocalProcessingDirNoDrive { private get; set; }
        protected string RemoteProcessingDirNoDrive { private get; set; }
        protected string OutgoingDirNoDrive { private get; set; }
        protected string IncomingDirNoDrive { private get; set; }
        protected string StorageDirNoDrive { private get; set; }

        /// <summary>
        /// Gets the local processing dir.
        /// </summary>
        public string LocalProcessingDir
        {
            get { return string.Format(@"{0}{1}", WorkingDrive, LocalProcessingDirNoDrive); }
        }

        /// <summary>
        /// Gets the remote processing dir.
        /// </summary>
        public string RemoteProcessingDir
        {
            get { return string.Format(@"{0}{1}", WorkingDrive, RemoteProcessingDirNoDrive); }
        }

        /// <summary>
        /// Gets the outgoing dir.
        /// </summary>
        public virtual string OutgoingDir
        {
            get { return string.Format(@"{0}{1}", WorkingDrive, OutgoingDirNoDrive); }
        }

        /// <summary>
        /// Gets the incoming dir.
        /// </summary>
        public virtual string IncomingDir
        {
            get { return string.Format(@"{0}{1}", WorkingDrive, IncomingDirNoDrive); }
        }

        public virtual string StorageDir
        {
            get { return string.Format(@"{0}{1}", WorkingDrive, StorageDirNoDrive); }
        }

        /// <summary>
        /// Gets the contents full name in the local processing dir.
        /// </summary>
        public virtual string ContentsFullName
        {
            // The contents file has no chunk or fragment number. For a backup it is
            // C:\LifeboatStorage\{machine Guid}\Backup\Local\Processing\{Guid}.Contents.
            get { return string.Format(@"{0}{1}{2}", LocalProcessingDir, StorageName, ".Contents"); }
        }

        /// <summary>
        /// Gets the full name of the Local Jacket
        /// </summary>
        public virtual string ProcessingFullName
        {
            // Names chunk 0, fragment 0, the same name GetChunkNames gives first.
            get { return string.Format(@"{0}{1}.0.0{2}", LocalProcessingDir, StorageName, ".Jacket"); }
        }

        /// <summary>
        /// Gets a list of chunk names.
        /// </summary>
        public virtual List<string> GetChunkNames(int splitCount)
        {
            return GetChunkNames(LocalProcessingDir, splitCount);
        }

        /// <summary>
        /// Gets a list of frag names.
        /// </summary>
        public virtual List<string> GetFragNames(int splitCount, int sourceCount, int erasureCount)
        {
            return GetFragNames(LocalProcessingDir, splitCount, sourceCount, erasureCount);
        }

        /// <summary>
        /// Searches the local processing dir.
        /// </summary>
        /// <param name="chunkID">The chunk ID.</param>
        public virtual List<string> SearchForFragsWithChunkID(int chunkID)
        {
            return SearchForFragsWithChunkID(chunkID, LocalProcessingDir);
        }


        /// <summary>
        /// Searches the local processing dir for base chunks.
        /// </summary>
        public virtual List<string> SearchForBaseChunks()
        {
            return SearchForBaseChunks(LocalProcessingDir);
        }

        /// <summary>
        /// Searches the directory for all base chunks of the specific file GUID
        /// </summary>
        protected List<string> SearchForBaseChunks(string directory)
        {
            // The pattern {Guid}.*.0.Jacket selects fragment 0 of every chunk of this file in the
            // directory.
            return new List<string>(Directory.GetFiles(directory, string.Format("{0}.*.0{1}", StorageName, ".Jacket")));
        }

        /// <summary>
        /// Searches the given dir.
        /// </summary>
        /// <param name="chunkID">The chunk ID.</param>
        protected List<string> SearchForFragsWithChunkID(int chunkID, string dir)
        {
            // The pattern {Guid}.{chunkID}.*.Jacket selects every fragment of one chunk: chunk 3
            // matches {Guid}.3.0.Jacket, {Guid}.3.1.Jacket and so on.
            return new List<string>(Directory.GetFiles(dir, string.Format("{0}.{1}.*{2}", StorageName, chunkID, ".Jacket")));
        }

        /// <summary>
        /// Gets a list of chunk names.
        /// </summary>
        protected List<string> GetChunkNames(string directory, int splitCount)
        {
            // Gives one base name per chunk, from 0 to splitCount - 1, and a splitCount of zero or
            // less gives an empty list. The directory string must end with a separator because
            // each name is appended to it directly.
            List<string> names = new List<string>();
            for (int addInChunk = 0; addInChunk < splitCount; addInChunk++)
            {
                names.Add(string.Format(@"{0}{1}.{2}.0{3}", directory, StorageName, addInChunk.ToString(), ".Jacket"));
            }
            return names;
        }

        /// <summary>
        /// Gets a list of frag names.
        /// </summary>
        protected List<string> GetFragNames(string dir, int splitCount, int sourceCount, int erasureCount)
        {
            // Names come in chunk-major order. With splitCount 2, sourceCount 3 and erasureCount
            // 1, the eight names run {Guid}.0.0 to {Guid}.0.3, then {Guid}.1.0 to {Guid}.1.3, each
            // ending in .Jacket.
            List<string> names = new List<string>();
            for (int addInChunk = 0; addInChunk < splitCount; addInChunk++)
            {
                for (int addInFrag = 0; addInFrag < sourceCount + erasureCount; addInFrag++)
                {
                    names.Add(string.Format(@"{0}{1}.{2}.{3}{4}", dir, StorageName, addInChunk.ToString(), addInFrag.ToString(), ".Jacket"));
                }
            }
            return names;
        }
    }

    /// <summary>
    /// The source file Guid becomes StorageName; the machine Guid only chooses the directory tree.
    /// </summary>
    public class BackupFileHelper : WorkingFileHelper
    {
        public BackupFileHelper(Guid machineStorageName, Guid sourceFileGuid)
            : base(sourceFileGuid)
        {
            // Maps the backup tree onto the base directories: outgoing is the local side, while
            // incoming and storage are the remote side. WorkingDrive is not set here, so callers
            // set it before reading a directory.
            BackupDirs DirManager = new BackupDirs(machineStorageName);

            LocalProcessingDirNoDrive = DirManager.LocalProcessing;
            RemoteProcessingDirNoDrive = DirManager.RemoteProcessing;

            OutgoingDirNoDrive = DirManager.LocalOutgoing;
            IncomingDirNoDrive = DirManager.RemoteIncoming;
            StorageDirNoDrive = DirManager.RemoteStorage;
        }
    }

    public class RestoreChunkInfo : WorkingFileHelper
    {
        /// <summary>
        /// The -1 initializer is always replaced by the constructor. The field is readonly, so each
        /// instance describes one chunk.
        /// </summary>
        public readonly int ChunkID = -1;

        public string ProcessingDir
        {
            // RestoreAppDirs paths have no leading backslash, so one is inserted after the drive.
            // Guid and ChunkID are written with no separator, e.g. D:\Lifeboat Restore
            // Working\Processing\Chunk\{Guid}3\ for chunk 3.
            get { return string.Format(@"{0}\{1}{2}{3}{4}{5}", WorkingDrive, RestoreAppDirs.Processing, @"Chunk\", StorageName, ChunkID, @"\"); }
        }
        public string WorkingDir
        {
            get { return string.Format(@"{0}\{1}", WorkingDrive, RestoreAppDirs.Working); }
        }
        public override string IncomingDir
        {
            get { return string.Format(@"{0}\{1}", WorkingDrive, RestoreAppDirs.Incoming); }
        }

        public override string OutgoingDir
        {
            get { return string.Format(@"{0}\{1}", WorkingDrive, RestoreAppDirs.Outgoing); }
        }

        public string FragStorageDir
        {
            // Per-chunk fragment folder with no trailing backslash, e.g. D:\Lifeboat Restore
            // Working\Storage\{Guid}\3. SearchForFrags lists this folder.
            get { return string.Format(@"{0}\{1}{2}\{3}", WorkingDrive, RestoreAppDirs.Storage, StorageName, ChunkID); }
        }

        public override string ProcessingFullName
        {
            get { return string.Format(@"{0}{1}.{2}.0{3}", ProcessingDir, StorageName, ChunkID.ToString(), ".Jacket"); }
        }

        public string StorageFullName
        {
            // Base chunk file inside a folder named by the Guid, e.g. D:\Lifeboat Restore
            // Working\Storage\{Guid}\{Guid}.3.0.Jacket for chunk 3.
            get { return string.Format(@"{0}\{1}{2}\{3}.{4}.0{5}", WorkingDrive, RestoreAppDirs.Storage, StorageName, StorageName, ChunkID.ToString(), ".Jacket"); }
        }



        public RestoreChunkInfo(Guid storageName, int chunkID, string workingDrive, Guid machineStorageName)
            : base(storageName)
        {
            // Goes through the WorkingDrive setter, so an empty drive throws here. The leading
            // backslash added to the storage value lets the inherited StorageDir form D:\Lifeboat
            // Restore Working\Storage\.
            WorkingDrive = workingDrive;
            OutgoingDirNoDrive = RestoreAppDirs.Outgoing;
            IncomingDirNoDrive = RestoreAppDirs.Incoming;
            StorageDirNoDrive = @"\" + RestoreAppDirs.Storage;
            ChunkID = chunkID;
        }

        public IEnumerable<string> SearchForFrags()
        {
            // Returns every .Jacket file in the chunk's fragment folder, whatever Guid or chunk
            // number its name holds.
            return Directory.GetFiles(FragStorageDir, "*.Jacket");
        }

    }
}
