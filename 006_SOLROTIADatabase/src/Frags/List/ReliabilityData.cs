/*
 * Holds one file's reliability rating and process state, keyed by storage GUID.
 */
using System;

namespace SOLROTIA.Database.Frags.List
{
	public class ReliabilityData
	{
		public Guid StorageName { get; set; }
		public int ReliabilityRating { get; set; }
		public int ProcessStateID { get; set; }
	}
}
