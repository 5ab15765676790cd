/*
 * Gathers the ".Jacket" files stored for one source file GUID under each drive's restore storage
 * folder into a single list. Drives where that folder is missing or unreadable are skipped, and
 * the walk always continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Computer;

namespace SOLROTIA.Restore
{
    class ChunkGetter : ILifeboatDriveWorker
    {
        public List<string> Chunks { get; private set; }
        private Guid SourceFileGUID { get; set; }

        public ChunkGetter(Guid sourceFileGuid)
        {
            Chunks = new List<string>();
            SourceFileGUID = sourceFileGuid;
        }

        public bool DoDriveWork(LifeboatDrive ld)
        {
            // Plain concatenation, so RestoreAppStorageDir must already end with a separator for
            // the GUID to become a subfolder.
            string dir = ld.RestoreAppStorageDir + SourceFileGUID;
            if (SOLROTIA.IO.Directory.Exists(dir))
            {
                try
                {
                    Chunks.AddRange(SOLROTIA.IO.Directory.GetFiles(dir, "*.Jacket"));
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
