using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Operations.BaseOperations;
using File = SOLROTIA.IO.File;
using FileAccess = SOLROTIA.IO.FileAccess;
using FileMode = SOLROTIA.IO.FileMode;
using FileShare = SOLROTIA.IO.FileShare;

namespace SOLROTIA.Operations
{
    /// <summary>
    /// FileErasureDecoder
    /// </summary>
    public class FileErasureDecoder : FileErasureBase
    {
        private readonly string FileChunk = "";
        private readonly List<string> FileFrags;
        private readonly string UsingFile = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="FileErasureDecoder" /> class.
        /// </summary>
        /// <param name="fileFrags">The file frags.</param>
        /// <param name="fileChunk">The file chunk.</param>
        /// <param name="oc">The OC.</param>
        public FileErasureDecoder(List<string> fileFrags, string fileChunk,OperationCanceller oc) : base(oc)
        {
            FileChunk = fileChunk;
            FileFrags = fileFrags;

            UsingFile = fileChunk + ".using";
        }

        /// <summary>
        /// Does the operation work.
        /// </summary>
        protected override void DoOperationWork()
        {
            try
            {
                // The frags are sorted by ID so that readers, writers and the frag ID array all
                // line up by index.
                FileFrags.Sort(CompareByFragID);
                // If opening a reader or writer throws, the streams already opened are outside the
                // finally below and stay open.
                FileStream[] readers = GenerateReaders();
                FileStream[] writers = GenerateWriters();
                int[] frags = GetFragIDs();

                try
                {
                    // Every frag is taken to be the same size as the first one. The cast to int
                    // limits a frag to below 2 GB.
                    var fileSize = (int)File.GetLength(FileFrags[0]);
                    BaseEncoder.Decode(frags, fileSize, readers, writers, () => Cancel);
                }
                finally
                {
                    CloseFiles(writers);
                    CloseFiles(readers);
                }
            }
            catch (DivideByZeroException)
            {
                // Rethrown without logging, so OperationBase reports it as DivideByZero.
                throw;
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.SomeWorkComputerLANVADEXService, "Error in the erasure decoder", e);
                throw;
            }
        }

        /// <summary>
        /// Successes the clean up.
        /// </summary>
        protected override void SuccessCleanUp()
        {
            // A cancel during this loop leaves some frags deleted, but the chunk is still replaced
            // below.
            foreach (string fragName in FileFrags)
            {
                if (Cancel)
                    break;
                if (File.Exists(fragName))
                    File.Delete(fragName);
            }

            if (File.Exists(FileChunk))
                File.Delete(FileChunk);
            File.Move(UsingFile, FileChunk);
        }

        /// <summary>
        /// Cancels the clean up.
        /// </summary>
        protected override void CancelCleanUp()
        {
        }

        /// <summary>
        /// Errors the clean up.
        /// </summary>
        protected override void ErrorCleanUp()
        {
            try
            {
                if (File.Exists(UsingFile))
                    File.Delete(UsingFile);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.SomeWorkComputerLANVADEXService, "Error deleting the using file after an error occured in the erasure decoder", ex);
            }
        }

        /// <summary>
        /// Gets the frag ID list from all the file frags.
        /// </summary>
        /// <returns></returns>
        private int[] GetFragIDs()
        {
            var frags = new int[FileFrags.Count];
            for (var i = 0; i < FileFrags.Count; i++)
            {
                if (Cancel)
                    break;
                // Kept in the same order as the sorted list. On cancel, the remaining entries stay
                // 0.
                frags[i] = FileNameHelper.GetFragIDFromPath(FileFrags[i]);
            }

            return frags;
        }

        /// <summary>
        /// Generates file streams for all file frags to read from.
        /// </summary>
        /// <returns></returns>
        private FileStream[] GenerateReaders()
        {
            var readers = new FileStream[FileFrags.Count];
            for (var i = 0; i < FileFrags.Count; i++)
            {
                if (Cancel)
                    break;
                readers[i] = File.OpenRead(FileFrags[i]);
            }

            return readers;
        }

        /// <summary>
        /// Generates file streams to write to chunk file.
        /// </summary>
        /// <returns></returns>
        private FileStream[] GenerateWriters()
        {
            var fileSize = File.GetLength(FileFrags[0]);
            var writers = new FileStream[FileFrags.Count];
            for (var i = 0; i < FileFrags.Count; i++)
            {
                if (Cancel)
                    break;
                // Each writer is a separate handle on the same file, placed at the offset for its
                // frag: for frags of 1000 bytes, writer 2 starts at byte 2000. Shared write access
                // is needed for all of them to open.
                writers[i] = File.Open(UsingFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                writers[i].Seek(fileSize * i, SeekOrigin.Begin);
            }

            return writers;
        }

        /// <summary>
        /// The comparer passed into the file frag list sorter. This sorts the file frag list by frag ID.
        /// </summary>
        /// <param name="s1">The path.</param>
        /// <param name="s2">The path1.</param>
        /// <returns></returns>
        private static int CompareByFragID(string s1, string s2)
        {
            // Parses the ID on every comparison. Frags with equal IDs compare as equal, and the
            // sort may put them in either order.
            var frag1ID = FileNameHelper.GetFragIDFromPath(s1);
            var frag2ID = FileNameHelper.GetFragIDFromPath(s2);

            if (frag1ID == frag2ID)
            {
                return 0;
            }
            else if (frag1ID > frag2ID)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
    }
}
