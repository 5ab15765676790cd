/*
 * Defines the row shape for frag-cleaning queries: a machine ID and a source-file GUID, filled
 * from a data row's MachineID and Name columns.
 */
using System;
using System.Data;
using SOLROTIA.Database.Paging;

namespace SOLROTIA.Database.Backup.StoredFragCleaning
{
    public struct MachineAndFileDTO : IDBData
    {
        public int MachineID { get; set; }

        public Guid SourceFileGUID { get; set; }

        public void InitializeFromDataRow(DataRow dataRow)
        {
            // A null MachineID sets -1 and returns early, so SourceFileGUID keeps its default.
            if (dataRow["MachineID"] == DBNull.Value)
            {
                this.MachineID = -1;
                return;
            }

            this.MachineID = Convert.ToInt32(dataRow["MachineID"]);
            this.SourceFileGUID = new Guid(dataRow["Name"].ToString());
        }
    }
}
