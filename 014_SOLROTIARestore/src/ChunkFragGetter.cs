/*
 * Collects the paths of one chunk's ".Jacket" fragment files from every drive it is run on into
 * one shared list. DistinctFrags then removes duplicates as judged by FileNameComparer. Access and
 * IO errors while listing a drive are ignored, and the walk always continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Computer;
using SOLROTIA.Config;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore
{
    class ChunkFragGetter : ILifeboatDriveWorker
    {
        /// <summary>
        /// Grows with each drive visited and holds full paths, so repeats found on different drives
        /// stay here until DistinctFrags filters them.
        /// </summary>
        public List<string> Frags { get; private set; }
        private ChunkDescription Chunk { get; set; }

        public List<string> DistinctFrags
        {
            // Builds a new list on each read; Distinct keeps the first of each duplicate group, so
            // the earliest drive visited wins.
            get { return Frags.Distinct(new FileNameComparer()).ToList(); }
        }

        public ChunkFragGetter(ChunkDescription chunk)
        {
            Frags = new List<string>();
            Chunk = chunk;
        }

        public bool DoDriveWork(LifeboatDrive ld)
        {
            var chunkInfo = new RestoreChunkInfo(Chunk.SourceFileGUID, Chunk.ChunkID,
                                                 ld.Caption + "\\", CurrentConfig.Instance.MachineStorageName);
            if (SOLROTIA.IO.Directory.Exists(chunkInfo.FragStorageDir))
            {
                try
                {
                    // If listing fails, nothing from this drive is added, but the results from
                    // earlier drives remain.
                    Frags.AddRange(SOLROTIA.IO.Directory.GetFiles(chunkInfo.FragStorageDir, "*.Jacket"));
                }
                catch (UnauthorizedAccessException) //b/c we may not have access to some directories that are out there
                {
                }
                catch (IOException) //I have seen this occasionally
                {
                }
            }
            return true;
        }
    }
}
