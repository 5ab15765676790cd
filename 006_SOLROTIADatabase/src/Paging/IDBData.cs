/*
 * Contract for DTOs that fill their own properties from one DataRow.
 */
using System.Data;

namespace SOLROTIA.Database.Paging
{
    public interface IDBData
    {
        void InitializeFromDataRow(DataRow dataRow);
    }
}
