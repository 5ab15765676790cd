/*
 * Event data holding a list of file names and a byte count; it keeps the caller's list instance as
 * given.
 */
using System;
using System.Collections.Generic;

namespace SOLROTIA.Restore.EngineEvents
{
	public class FragsUnpackedEventArgs : EventArgs
	{
		public List<string> FileNames { get; private set; }
		public long BytesUnpacked { get; private set; }

		public FragsUnpackedEventArgs(List<string> fileNames, long bytesUnpacked)
		{
			FileNames = fileNames;
			BytesUnpacked = bytesUnpacked;
		}
	}
}
