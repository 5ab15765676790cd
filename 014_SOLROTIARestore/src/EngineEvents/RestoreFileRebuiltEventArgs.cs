/*
 * Event data carrying one RestoreFiles record, set at construction and read-only afterwards.
 */
using System;
using SOLROTIA.Database.Record;

namespace SOLROTIA.Restore.EngineEvents
{
	class RestoreFileRebuiltEventArgs : EventArgs
	{
        public RestoreFiles RestoreFile { get; private set; }

		public RestoreFileRebuiltEventArgs(RestoreFiles rFile)
		{
            RestoreFile = rFile;
		}
	}
}
