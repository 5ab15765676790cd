/*
 * Event data summarizing a rebuild: counts of rebuilt, total and already existing files, plus the
 * locations restored to.
 */
using System;
using System.Collections.Generic;

namespace SOLROTIA.Restore.EngineEvents
{
	public class RebuildCompleteEventArgs : EventArgs
	{
		public int RebuiltCount { get; private set; }
		public int TotalFileCount { get; private set; }
		public int AlreadyExistCount { get; private set; }
		/// <summary>
		/// Stored as given, so a lazily built sequence is evaluated again by each reader.
		/// </summary>
		public IEnumerable<string> RestoredToLocations { get; private set; }

		public RebuildCompleteEventArgs(int rebuiltCount, int totalCount, int alreadyExistCount, IEnumerable<string> restoredToLocations)
		{
			RebuiltCount = rebuiltCount;
			TotalFileCount = totalCount;
			AlreadyExistCount = alreadyExistCount;
			RestoredToLocations = restoredToLocations;
		}
	}
}
