using System;
using System.Collections.Generic;
using System.Data;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Backup.StoredFragCleaning
{
    /// <summary>
    /// Class for retrieving lists of frags for cleaning purposes.
    /// </summary>
    public static class FragCleaningList
    {
        /// <summary>
        /// Returns those frags for which there is no longer any protected file record.
        /// </summary>
        /// <param name="canceller">OperationCanceller.</param>
        /// <returns>MachineAndFileDTO</returns>
        public static IEnumerable<MachineAndFileDTO> GetStrandedFrags(OperationCanceller canceller)
        {
            // The left join with IS NULL keeps only frags that have no matching ProtectedFiles
            // row. DISTINCT collapses repeated machine and name pairs.
            var sql = @"  SELECT DISTINCT
                                        f.MachineID AS MachineID,
                                        f.Name AS Name
                                        FROM FragDB.Frags f
                                        LEFT OUTER JOIN ProtectedFiles pf ON pf.StorageName = f.Name
                                        WHERE pf.StorageName IS NULL
                                        ORDER BY f.MachineID";

            var dTable = BackupAndFragsHelper.ExecuteQuery(sql, canceller);
            DataRow[] rows = dTable.Select();

            for (int i = 0; i < rows.Length; i++)
            {
                DataRow row = rows[i];

                yield return new MachineAndFileDTO
                {
                    MachineID = Convert.ToInt32(row["MachineID"]),
                    SourceFileGUID = new Guid(row["Name"].ToString())
                };
            }
        }
    }
}
