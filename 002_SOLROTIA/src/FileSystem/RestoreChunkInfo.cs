/*
 * Computes the restore-area paths for one chunk of one stored file on a given working drive; the
 * file is identified by its StorageName GUID and the chunk by ChunkID. It overrides
 * WorkingFileHelper's incoming, outgoing and processing paths to use RestoreAppDirs. It also adds
 * a per-chunk processing folder and a fragment store.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.IO;
using SOLROTIA.FileSystem.LifeboatFileInfo;

namespace SOLROTIA.FileSystem
{
    public class RestoreChunkInfo: WorkingFileHelper
    {
        public readonly int ChunkID = -1;

        public string ProcessingDir
        {
            get
            {
                // StorageName and ChunkID are joined with no separator: drive E: and chunk 7 give
                // E:\<RootRestoreApp>\Processing\Chunk\{guid}7\.
                return string.Format("{0}\\{1}{2}{3}{4}{5}",
                                this.WorkingDrive, RestoreAppDirs.Processing, "Chunk\\", this.StorageName, this.ChunkID, "\\");
            }
        }

        public string WorkingDir
        {
            get
            {
                return string.Format("{0}\\{1}", this.WorkingDrive, RestoreAppDirs.Working);
            }
        }

        public override string IncomingDir
        {
            get
            {
                return string.Format("{0}\\{1}", this.WorkingDrive, RestoreAppDirs.Incoming);
            }
        }

        public override string OutgoingDir
        {
            get
            {
                return string.Format("{0}\\{1}", this.WorkingDrive, RestoreAppDirs.Outgoing);
            }
        }

        public string FragStorageDir
        {
            get
            {
                // For example E:\<RootRestoreApp>\Storage\{guid}\7, with no trailing backslash;
                // SearchForFrags lists the .Jacket files there.
                return string.Format("{0}\\{1}{2}\\{3}", this.WorkingDrive, RestoreAppDirs.Storage, this.StorageName, this.ChunkID);
            }
        }

        public override string ProcessingFullName
        {
            get
            {
                return string.Format("{0}{1}.{2}.0{3}", this.ProcessingDir, this.StorageName, this.ChunkID.ToString(), ".Jacket");
            }
        }

        public string StorageFullName
        {
            get
            {
                // Lies in the per-file storage folder, one level above FragStorageDir:
                // E:\<RootRestoreApp>\Storage\{guid}\{guid}.7.0.Jacket.
                return string.Format("{0}\\{1}{2}\\{3}.{4}.0{5}", this.WorkingDrive, RestoreAppDirs.Storage, this.StorageName, this.StorageName, this.ChunkID, ".Jacket");
            }
        }

        public RestoreChunkInfo(Guid storageName, int chunkID, string workingDrive, Guid machineStorageName) : base(storageName)
        {
            this.WorkingDrive = workingDrive;

            base.OutgoingDirNoDrive = RestoreAppDirs.Outgoing;
            base.IncomingDirNoDrive = RestoreAppDirs.Incoming;
            // Only StorageDirNoDrive gets a leading backslash. StorageDir is not overridden here,
            // so the base joins drive and path directly; the other two are read through overrides
            // that add the backslash themselves.
            base.StorageDirNoDrive = @"\" + RestoreAppDirs.Storage;

            this.ChunkID = chunkID;
        }

        public IEnumerable<string> SearchForFrags()
        {
            return SOLROTIA.IO.Directory.GetFiles(FragStorageDir, "*.Jacket");
        }

    }
}
