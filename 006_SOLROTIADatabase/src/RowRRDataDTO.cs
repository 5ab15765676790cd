/*
 * A DTO that holds one row's ID, storage GUID, source, erasure and split counts, and a rating, all
 * filled from a DataRow through the IDBData contract.
 */
using System;
using System.Data;

using SOLROTIA.Database.Paging;

namespace SOLROTIA.Database
{
    public class RowRRDataDTO : IDBData
    {
        public int ID {
            get; set; }

        public Guid StorageName {
            get; set; }

        public int SourceCount {
            get; set; }

        public int ErasureCount {
            get; set; }

        public int SplitCount {
            get; set; }

        public int ReliabilityRating {
            get; set; }

        public void InitializeFromDataRow(DataRow dataRow)
        {
            ID = System.Convert.ToInt32(dataRow["ID"]);
            // The column must hold a GUID string; a DBNull or malformed value throws rather than
            // producing an empty Guid.
            StorageName = new Guid((string)dataRow["StorageName"]);
            SourceCount = System.Convert.ToInt32(dataRow["SourceCount"]);
            ErasureCount = System.Convert.ToInt32(dataRow["ErasureCount"]);
            SplitCount  = System.Convert.ToInt32(dataRow["SplitCount"]);
            // ReliabilityRating is read from the DecayRating column, not from a column of the same
            // name.
            ReliabilityRating = System.Convert.ToInt32(dataRow["DecayRating"]);
        }
    }
}
