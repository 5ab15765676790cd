/*
 * Pages through selected ProtectedFiles columns as RowRRDataDTO records, enumerated by
 * BackupDBPageEnumerator keyed on ID; the only factory filters by process state.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using SOLROTIA.Database.Record;
using SOLROTIA.Database.Paging;
using SOLROTIA.Database.Schema;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Backup.List
{
	public class PagedSourceFileIDList : CancellableObject, IEnumerable<RowRRDataDTO>
    {
        private String SQLSelectStatment = "";

        private PagedSourceFileIDList(String whereClause, OperationCanceller oc)
            : base(oc)
        {
            // The clause is appended directly, so it must include its own WHERE keyword. COALESCE
            // turns a null DecayRating into -1.
            SQLSelectStatment = "SELECT ID,StorageName,SourceCount,ErasureCount,SplitCount,COALESCE(DecayRating, -1) as DecayRating FROM ProtectedFiles " + whereClause;
        }

        public IEnumerator<RowRRDataDTO> GetEnumerator()
        {
            return new BackupDBPageEnumerator<RowRRDataDTO>(SQLSelectStatment, "ID", Canceller);
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return new BackupDBPageEnumerator<RowRRDataDTO>(SQLSelectStatment, "ID", Canceller);
        }

		public static PagedSourceFileIDList GetForReliabilityRatingCalcs(int processCompleteStateID, OperationCanceller oc)
        {
			// An input of 3 yields "WHERE (ProcessStateID in (3))".
			String where = String.Format("WHERE (ProcessStateID in ({0}))", processCompleteStateID);
            return new PagedSourceFileIDList(where, oc);
        }
    }
}
