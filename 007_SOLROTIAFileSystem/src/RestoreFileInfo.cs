/*
 * Derives restore paths for a whole file on a working drive from the RestoreAppDirs layout. It
 * overrides WorkingFileHelper so that jacket and contents names, chunk and fragment name lists,
 * and directory searches all use ProcessingDir instead of the local processing directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLROTIA.FileSystem
{
    public class RestoreFileInfo : WorkingFileHelper
    {
        public SOLROTIA.IO.CompressionType CompressionType { get; set; }
		
		public string ProcessingDir
		{
			// Ends in the file's Guid with no trailing backslash, e.g. D:\Lifeboat Restore
			// Working\Processing\file\{Guid}. The names built from it are appended directly to
			// that text.
			get { return string.Format(@"{0}\{1}{2}{3}", WorkingDrive, LifeboatFileInfo.RestoreAppDirs.Processing, @"file\", StorageName); }
		}
		public string WorkingDir
		{
			get { return string.Format(@"{0}\{1}", WorkingDrive, LifeboatFileInfo.RestoreAppDirs.Working); }
		}
		public override string IncomingDir
		{
			get { return string.Format(@"{0}\{1}", WorkingDrive, LifeboatFileInfo.RestoreAppDirs.Incoming); }
		}
		public override string OutgoingDir
		{
			get { return string.Format(@"{0}\{1}", WorkingDrive, LifeboatFileInfo.RestoreAppDirs.Outgoing); }
		}
		public override string StorageDir
		{
			// D:\Lifeboat Restore Working\Storage\, with the backslash after the drive added here.
			get { return string.Format(@"{0}\{1}", WorkingDrive, LifeboatFileInfo.RestoreAppDirs.Storage); }
		}

		#region File Name Helpers

        public override string ProcessingFullName
        {
            get { return string.Format(@"{0}{1}.0.0{2}", ProcessingDir, StorageName, ".Jacket"); }
        }

        public override string ContentsFullName
        {
            get { return string.Format(@"{0}{1}{2}", ProcessingDir, StorageName, ".Contents"); }
        }

		#endregion

        public RestoreFileInfo(Guid storageName, string workingDrive, Guid machineStorageName)
			: base(storageName)
		{
            // Goes through the WorkingDrive setter, so a value such as E:\restore is cut to E: and
            // an empty string throws.
            WorkingDrive = workingDrive;
			OutgoingDirNoDrive = LifeboatFileInfo.RestoreAppDirs.Outgoing;
			IncomingDirNoDrive = LifeboatFileInfo.RestoreAppDirs.Incoming;
			StorageDirNoDrive = LifeboatFileInfo.RestoreAppDirs.Storage;
		}

        /// <summary>
        /// Gets a list of chunk names.
        /// </summary>
        public override List<string> GetChunkNames(int splitCount)
        {
            // Routes to the protected base method with ProcessingDir, so names are built exactly
            // as in WorkingFileHelper but in the restore processing location.
            return GetChunkNames(ProcessingDir, splitCount);
        }

        /// <summary>
        /// Gets a list of frag names.
        /// </summary>
        public override List<string> GetFragNames(int splitCount, int sourceCount, int erasureCount)
        {
            return GetFragNames(ProcessingDir, splitCount, sourceCount, erasureCount);
        }

        /// <summary>
        /// Gets a list of all the base chunks for the file guid in the processing dir.
        /// </summary>
        public override List<string> SearchForBaseChunks()
        {
            // The {Guid}.*.0.Jacket search runs in ProcessingDir, matching where GetChunkNames
            // places base chunks.
            return SearchForBaseChunks(ProcessingDir);
        }

        /// <summary>
        /// Searches for frags with chunk ID.
        /// </summary>
        /// <param name="chunkID">The chunk ID.</param>
        public override List<string> SearchForFragsWithChunkID(int chunkID)
        {
            return SearchForFragsWithChunkID(chunkID, ProcessingDir);
        }
    }
}
