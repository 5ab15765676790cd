/*
 * Carries the outcome of a frag sync: counts of records added and deleted, plus lists of duplicate
 * and stranded frags. The constructor starts both lists empty.
 */
using System.Collections.Generic;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Database.Frags
{
	public class SyncFragsResult
	{
		public int RecordsAdded { get; set; }
		public int RecordsDeleted { get; set; }
		public List<FragDescription> DupFrags { get; set; }
		public List<FragDescription> StrandedFrags { get; set; }
		public SyncFragsResult()
		{
			DupFrags = new List<FragDescription>();
			StrandedFrags = new List<FragDescription>();
		}
		/// <summary>
		/// A list that was set to null is reported as 0 instead of throwing.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Added: {0}, Deleted: {1}, Dups: {2}, Stranded: {3}", RecordsAdded, RecordsDeleted, DupFrags == null ? 0 : DupFrags.Count, StrandedFrags == null ? 0 : StrandedFrags.Count);
		}
	}
}
