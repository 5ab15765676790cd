/*
 * Computes restore-area paths for a whole stored file on a working drive. It routes all of
 * WorkingFileHelper's chunk and fragment naming and searching into a per-file processing folder
 * instead of LocalProcessingDir. CompressionType is only stored for callers.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.IO;
using SOLROTIA.FileSystem.LifeboatFileInfo;

namespace SOLROTIA.FileSystem
{
    public class RestoreFileInfo : WorkingFileHelper
    {
        public CompressionType CompressionType { get; set; }

        public string ProcessingDir
        {
            get
            {
                // "file\" is followed by the GUID and a closing backslash, so names
                // built from this land inside the per-file folder.
                return string.Format("{0}\\{1}{2}{3}\\", 
                                this.WorkingDrive, RestoreAppDirs.Processing, "file\\", this.StorageName);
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

        public override string StorageDir
        {
            get
            {
                // Overridden to add the backslash after the drive, because StorageDirNoDrive is
                // set here without one.
                return string.Format("{0}\\{1}", this.WorkingDrive, RestoreAppDirs.Storage);
            }
        }

        public override string ProcessingFullName
        {
            get
            {
                // Fragment 0 of chunk 0, e.g.
                // E:\<RootRestoreApp>\Processing\file\{guid}\{guid}.0.0.Jacket.
                return string.Format("{0}{1}.0.0{2}",  this.ProcessingDir, this.StorageName, ".Jacket");
            }
        }

        public override string ContentsFullName
        {
            get
            {
                // The contents file sits beside the chunk files: ProcessingDir followed by
                // {guid}.Contents.
                return string.Format("{0}{1}{2}", ProcessingDir, this.StorageName, ".Contents");
            }
        }

        public RestoreFileInfo(Guid storageName, string workingDrive, Guid machineStorageName) : base(storageName)
        {
            this.WorkingDrive = workingDrive;

            base.OutgoingDirNoDrive = RestoreAppDirs.Outgoing;
            base.IncomingDirNoDrive = RestoreAppDirs.Incoming;
            base.StorageDirNoDrive = RestoreAppDirs.Storage;
        }

        public override List<string> GetChunkNames(int splitCount)
        {
            // These four overrides pass ProcessingDir, which ends in a backslash as the protected
            // helpers require, so every name they build or find lies in the per-file folder.
            return GetChunkNames(ProcessingDir, splitCount);
        }

        public override List<string> GetFragNames(int splitCount, int sourceCount, int erasureCount)
        {
            return GetFragNames(ProcessingDir, splitCount, sourceCount, erasureCount);
        }

        public override List<string> SearchForBaseChunks()
        {
            return SearchForBaseChunks(ProcessingDir);
        }

        public override List<string> SearchForFragsWithChunkID(int chunkID)
        {
            return SearchForFragsWithChunkID(chunkID, ProcessingDir);
        }
    }
}
