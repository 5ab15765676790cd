using SOLROTIA.Common.Computer;
using SOLROTIA.Logging;
using SOLROTIA.Database.Record;

namespace SOLROTIA.Restore.ILogicalDriveWorkers
{
	/// <summary>
	/// Checks whether the file record's restore path exists on the drives.
	/// </summary>
	class FileRestoredVerifier : ILifeboatDriveWorker
	{
        public RestoreFiles FileRecord { get; private set; }

		public bool IsRestored { get; set; }

        public FileRestoredVerifier(RestoreFiles fileRecord)
		{
            FileRecord = fileRecord;
		}

		/// <summary>
		/// Stops the walk (returns false, as LifeboatDriveLoop reads it) as soon as a drive lacks
		/// the file; IsRestored stays true if an earlier drive had it.
		/// </summary>
		public bool DoDriveWork(LifeboatDrive ld)
		{
			bool stopWalking = false;
			try
			{
				string existsPath = Utils.GetRestoreToPath(FileRecord.SourcePath, ld.Caption);

				if (SOLROTIA.IO.File.Exists(existsPath))
				{
					IsRestored = true;
				}
				else
				{
					stopWalking = true;
				}
			}
            catch (System.UnauthorizedAccessException ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedError, string.Format("Unable to verify restored files on {0}", ld.Caption), ex);
            }
            catch (System.IO.IOException ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedError, string.Format("Unable to verify restored files on {0}", ld.Caption), ex);
            }

			return !stopWalking;
		}
	}
}
