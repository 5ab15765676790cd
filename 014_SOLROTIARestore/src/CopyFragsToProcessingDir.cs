/*
 * Copies every ".Jacket" fragment of one chunk from each visited drive into that chunk's
 * processing folder, and records each destination path in Frags. The constructor's chunk info
 * supplies the storage name, the chunk ID and the single destination folder. Each call builds a
 * second chunk info, rooted at the drive caption, only to locate the source folder. Access and IO
 * errors are logged and the walk continues; any other exception is logged and rethrown.
 */
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Config;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore
{
    public class CopyFragsToProcessingDir : ILifeboatDriveWorker
    {
        public List<string> Frags { get; private set; }
        private RestoreChunkInfo ChunkInfo { get; set; }

        public CopyFragsToProcessingDir(RestoreChunkInfo chunkInfo)
        {
            Frags = new List<string>();
            ChunkInfo = chunkInfo;
        }
        public bool DoDriveWork(LifeboatDrive ld)
        {
            try
            {
                // Only the source location changes per drive; ChunkInfo.ProcessingDir stays the
                // one destination.
                var chunkInfo = new RestoreChunkInfo(ChunkInfo.StorageName, ChunkInfo.ChunkID, ld.Caption + "\\", CurrentConfig.Instance.MachineStorageName);
                if (SOLROTIA.IO.Directory.Exists(chunkInfo.FragStorageDir))
                {
                    string fileName;
                    foreach (string path in SOLROTIA.IO.Directory.GetFiles(chunkInfo.FragStorageDir, "*.Jacket"))
                    {
                        // Concatenated, so ProcessingDir must end with a separator.
                        fileName = ChunkInfo.ProcessingDir + SOLROTIA.IO.Path.GetFileName(path);
                        if (SOLROTIA.IO.File.Exists(fileName))
                        {
                            // Clears a same-named fragment copied from an earlier drive or run, so
                            // the last copy made is the one kept.
                            SOLROTIA.IO.File.Delete(fileName);
                        }
                        if (!SOLROTIA.IO.Directory.Exists(SOLROTIA.IO.Path.GetDirectoryName(fileName)))
                        {
                            // Created only once a fragment is actually found to copy.
                            SOLROTIA.IO.Directory.CreateDirectory(SOLROTIA.IO.Path.GetDirectoryName(fileName));
                        }
                        SOLROTIA.IO.File.Copy(path, fileName);
                        // Added once per copy, so a fragment found on two drives appears here
                        // twice with the same path.
                        Frags.Add(fileName);
                    }
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedError, string.Format("Unable to copy frags on {0} for {1}", ld.Caption, ChunkInfo.StorageName), ex, true);
            }
            catch (System.IO.IOException ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedError, string.Format("Unable to copy frags on {0} for {1}", ld.Caption, ChunkInfo.StorageName), ex, true);
            }
            catch (System.Exception ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedError, string.Format("Unable to copy frags on {0} for {1}", ld.Caption, ChunkInfo.StorageName), ex, true);
                // Rethrown after logging. Fragments copied before the failure stay on disk and in
                // Frags.
                throw;
            }
            return true;
        }
    }
}
