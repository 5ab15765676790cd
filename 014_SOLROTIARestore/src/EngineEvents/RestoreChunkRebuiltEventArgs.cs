/*
 * Event data pairing a RestoreFiles record with a completion percentage, both fixed at
 * construction.
 */
using System;
using SOLROTIA.Database.Record;

namespace SOLROTIA.Restore.EngineEvents
{
	public class RestoreChunkRebuiltEventArgs : EventArgs
	{
        public RestoreFiles RestoreFile { get; private set; }
        public double PercentComplete { get; private set; }

		public RestoreChunkRebuiltEventArgs(RestoreFiles restoreFile, double percentComplete)
		{
			RestoreFile = restoreFile;
			PercentComplete = percentComplete;
		}
	}
}
