/*
 * Loads one chunk's ".Jacket" fragments from each visited drive into memory as InMemoryFrag
 * entries, keyed by a fragment ID parsed from the path. An ID already loaded from an earlier drive
 * is skipped, so each ID is read at most once across the walk. Scanning a drive stops once the
 * list holds more than SourceCount + 1 entries. Later drives are still visited, and each can add
 * at most one more entry before its own scan breaks. Access and IO errors are logged and the walk
 * continues; other exceptions are logged and rethrown.
 */
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Config;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore.ILogicalDriveWorkers
{
	public class CopyFragsToMemory : ILifeboatDriveWorker
	{
		public List<InMemoryFrag> Frags = new List<InMemoryFrag>();
		/// <summary>
		/// Sets the stopping point: a drive's scan ends once Frags.Count exceeds this plus one.
		/// With 4, that happens after the sixth fragment is added.
		/// </summary>
		private int SourceCount;
        private RestoreChunkInfo ChunkInfo { get; set; }


        public CopyFragsToMemory(RestoreChunkInfo chunkInfo, int sourceCount)
		{
			ChunkInfo = chunkInfo;
			SourceCount = sourceCount;
		}

		public bool DoDriveWork(LifeboatDrive ld)
		{
			try
			{
				var chunkInfo = new RestoreChunkInfo(ChunkInfo.StorageName, ChunkInfo.ChunkID, ld.Caption + "\\", CurrentConfig.Instance.MachineStorageName);
				if (SOLROTIA.IO.Directory.Exists(chunkInfo.FragStorageDir))
				{
					foreach (string path in SOLROTIA.IO.Directory.GetFiles(chunkInfo.FragStorageDir, "*.Jacket"))
					{
						// Duplicates across drives are detected by this ID alone, not by comparing
						// file contents.
						int fragID = FileNameHelper.GetFragIDFromPath(path);

						if (!InMemoryFrag.ExistInList(Frags, fragID))
						{
							int offSet = 0;
							byte[] data = null;

							using (FileStream fileStream = SOLROTIA.IO.File.OpenRead(path))
							{
								// Always null at this point, so each file gets a fresh buffer the
								// size of the file.
								if (data == null)
									data = new byte[fileStream.Length];

								// Read may return fewer bytes than requested, so the loop
								// continues until the buffer is full. For example, a 10,000-byte
								// file might arrive as 8,192 bytes and then 1,808.
								while (offSet < fileStream.Length)
								{
									offSet += fileStream.Read(data, offSet, (int)fileStream.Length - offSet);
								}
							}

							Frags.Add(new InMemoryFrag(data, fragID));
						}

						// Checked even when the fragment was skipped as a duplicate, so a full
						// list ends the drive's scan at its next file.
						if (Frags.Count > SourceCount + 1)
							break;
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
                // Rethrown after logging; fragments loaded before the failure remain in Frags.
                throw;
            }
			return true;
		}
	}
}
