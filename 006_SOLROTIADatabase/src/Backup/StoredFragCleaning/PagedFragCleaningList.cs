using System.Collections;
using System.Collections.Generic;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Paging;

namespace SOLROTIA.Database.Backup.StoredFragCleaning
{
    /// <summary>
    /// Class for retrieving lists of frags for cleaning purposes.
    /// It returns the protectedfiles records that meet the frag cleaning instructions,
    /// together with the machine of their frag, or -1 if they have no corresponding frag.
    /// </summary>
    public class PagedFragCleaningList : CancellableObject, IEnumerable<MachineAndFileDTO>
    {
        /// <summary>
        /// COALESCE turns a protected file with no frag into MachineID -1. The placeholder is
        /// handed to the page enumerator together with the pf.ID column. With DaysBeforeDelete 30,
        /// only files whose state changed on or before 30 days before today qualify. A value of -1
        /// excludes that state altogether.
        /// </summary>
        private string SQLSelectStatment = @"SELECT
                                        pf.StorageName AS Name,
                                        COALESCE(f.MachineID, -1) AS MachineID
                                        FROM ProtectedFiles pf
                                        LEFT OUTER JOIN FragDB.Frags f ON pf.StorageName = f.Name
                                        INNER JOIN FragDB.FragCleaningInstructions fi ON pf.FileStateID = fi.FileStateID
                                        WHERE [$RowIDPlaceHolder]
                                        AND pf.FileStateModifiedDate <= DATETIME(julianday(date('now')) - fi.DaysBeforeDelete)
                                        AND fi.DaysBeforeDelete <> -1
                                        ORDER BY MachineID";

        int firstRowID = -1;
        int lastRowID = -1;
        /// <summary>
        /// This is the size of each page, passed to the enumerator.
        /// </summary>
        int MaxIDsPerQuery = 500;

        private PagedFragCleaningList(OperationCanceller oc)
            : base(oc)
        {
            // The row ID bounds are read once here, so rows added after construction fall outside
            // the range.
            firstRowID = ClientSourceFilesList.GetMinRowID(oc);
            lastRowID = ClientSourceFilesList.GetMaxRowID(oc);
        }

        /// <summary>
        /// Required to implement IEnumerable.
        /// Returns an enumerator that can iterate through the list of ProtectionRecords that match the cleaning criteria.
        /// </summary>
        public IEnumerator<MachineAndFileDTO> GetEnumerator()
        {
            // Each call returns a new enumerator over the same bounds.
            return new BackupAndFragsDBPageEnumeratorType2<MachineAndFileDTO>(SQLSelectStatment, "pf.ID", "[$RowIDPlaceHolder]", MaxIDsPerQuery, firstRowID, lastRowID, this.Canceller);
        }

        /// <summary>
        /// Required to implement IEnumerable.
        /// Returns an enumerator that can iterate through the list of ProtectionRecords that match the cleaning criteria.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return new BackupAndFragsDBPageEnumeratorType2<MachineAndFileDTO>(SQLSelectStatment, "pf.ID", "[$RowIDPlaceHolder]", MaxIDsPerQuery, firstRowID, lastRowID, this.Canceller);
        }

        public static PagedFragCleaningList GetFragsForUnneededPFRs(OperationCanceller oc)
        {
            return new PagedFragCleaningList(oc);
        }
    }
}
