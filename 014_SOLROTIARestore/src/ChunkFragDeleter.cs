/*
 * Removes one chunk's fragment folder from each drive it visits, as an ILifeboatDriveWorker. Each
 * call builds the chunk's folder path on that drive from the source GUID, the chunk ID and the
 * drive caption, then deletes the folder and everything under it. Errors are swallowed or logged.
 * The method returns true on every path, so one bad drive never ends the walk over the others.
 */
using SOLROTIA.Common;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Computer;
using SOLROTIA.Config;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore
{
    class ChunkFragDeleter : ILifeboatDriveWorker
    {
        /// <summary>
        /// The chunk whose fragments are removed; it is fixed at construction and reused for every
        /// drive visited.
        /// </summary>
        private ChunkDescription ChunkDesc { get; set; }

        public ChunkFragDeleter(ChunkDescription chunkDesc)
        {
            ChunkDesc = chunkDesc;
        }

        public bool DoDriveWork(LifeboatDrive ld)
        {
            try
            {
                // The drive caption plus a backslash is the root, so the same chunk maps to a
                // different folder on each drive.
                var chunkInfo = new RestoreChunkInfo(ChunkDesc.SourceFileGUID, ChunkDesc.ChunkID, ld.Caption + "\\", CurrentConfig.Instance.MachineStorageName);
                if (SOLROTIA.IO.Directory.Exists(chunkInfo.FragStorageDir))
                {
                    try
                    {
                        // Passing true also removes files and subfolders. An IO or access error
                        // here is dropped without logging, unlike the errors the outer handlers
                        // catch.
                        SOLROTIA.IO.Directory.Delete(chunkInfo.FragStorageDir, true);
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch(System.UnauthorizedAccessException ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedError, string.Format("Unable to delete frags on {0}", ld.Caption), ex);
            }
            catch (System.IO.IOException ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedError, string.Format("Unable to delete frags on {0}", ld.Caption), ex);
            }
            catch (System.Exception ex)
            {
                LANVADEXLogger.Error(LogKey.LogInfo, "Error in ChunkFragDeleter: ", ex, true);
            }
            // True even after an error, which tells the drive loop to go on to the next drive.
            return true;
        }
    }
}
