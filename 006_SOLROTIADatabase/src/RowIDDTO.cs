/*
 * A DTO that holds only a row's integer ID, which it reads from the ID column of a DataRow.
 */
using System.Data;

using SOLROTIA.Database.Paging;

namespace SOLROTIA.Database
{
    public class RowIDDTO: IDBData
    {
        public int Value {
            get; set; }

        public void InitializeFromDataRow(DataRow dataRow)
        {
            Value = System.Convert.ToInt32(dataRow["ID"]);
        }
    }
}
