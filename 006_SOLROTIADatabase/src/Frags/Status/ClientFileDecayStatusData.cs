/*
 * Holds file counts and byte totals per decay band; the Decayed fields cover null or negative
 * ratings.
 */
namespace SOLROTIA.Database.Frags.Status
{
	public class ClientFileDecayStatusData
	{
		public int DecayedCount { get; set; }
		public int Rating0to33Count { get; set; }
		public int Rating34to67Count { get; set; }
		public int Rating68to100Count { get; set; }

		public long DecayedBytes { get; set; }
		public long Rating0to33Bytes { get; set; }
		public long Rating34to67Bytes { get; set; }
		public long Rating68to100Bytes { get; set; }
	}
}
