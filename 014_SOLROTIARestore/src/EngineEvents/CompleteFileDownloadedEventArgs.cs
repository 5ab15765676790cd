/*
 * Event data holding one GUID, read-only after construction.
 */
using System;

namespace SOLROTIA.Restore.EngineEvents
{
	class CompleteFileDownloadedEventArgs : EventArgs
	{
		public Guid RebuiltStorageName { get; private set; }
		public CompleteFileDownloadedEventArgs(Guid rFileStorageName)
		{
			RebuiltStorageName = rFileStorageName;
		}
	}
}
