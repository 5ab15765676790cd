using System;
using System.Collections.Generic;
using SOLROTIA.Shared.FragData;
using System.Data;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Threading;
using System.Collections.ObjectModel;
namespace SOLROTIA.Database.FragWarehouse
{
    public class DictionaryReader : DictionaryOperator
    {
        public DictionaryReader(DictionaryID dbID, OperationCanceller oc)
            : base(dbID, oc)
        {

        }
        /// <summary>
        /// The query runs and the connection closes on the first MoveNext, before any row is
        /// returned. Nothing runs until the result is enumerated.
        /// </summary>
        public IEnumerable<DictionaryDTO> ReadOneStore(int RepositoryName)
        {
            DataTable dt = new DataTable();
            DictionarySchema schema = new DictionarySchema();
            string sql = string.Format("SELECT {0} FROM {1} WHERE RepositoryName = {2}", schema.Columns, schema.TableName, RepositoryName);
            using (DictionaryDatabase db = DictionaryDatabase.OpenForRead(this.DatabaseID, this.Canceller))
            {
                dt = db.ExecuteQuery(sql);
            }
            foreach (DataRow row in dt.Rows)
                yield return new DictionaryDTO(row, DatabaseID.Drive.Caption);
        }
        /// <summary>
        /// Each filter entry is matched at most once, because it is removed from remaining when
        /// found. A duplicate row later in the table is skipped unless filter lists that
        /// description twice. An empty filter yields nothing after reading one page.
        /// </summary>
        public IEnumerable<DictionaryDTO> ReadFiltered(ReadOnlyCollection<FragDescription> filter, int pageSize)
        {
            List<FragDescription> remaining = filter.ToList();
            int startIDExclusive = -1; //negative one for first iteration.
            while (true)
            {
                int lastProcessedID = -1;
                // The next page resumes after the last row read.
                foreach (DictionaryDTO item in this.SelectPage(startIDExclusive, pageSize))
                {
                    lastProcessedID = item.ID;
                    if (remaining.Remove(item.Description))
                    {
                        yield return item;
                    }
                    if (remaining.Count == 0) //nothing is left to find, so the test after the loop stops paging.
                        break;
                }
                //This test happens after each page, or once remaining.Count reached zero
                if (lastProcessedID != -1 && remaining.Count > 0) //if this page had rows and entries are still missing.
                    startIDExclusive = lastProcessedID;
                else //if the page was empty or nothing remains, there's just nothing more to find, just bail out
                    break;
            }
        }
        public IEnumerable<DictionaryDTO> ReadFiltered(HashSet<ChunkDescription> filter, int pageSize)
        {
            int startIDExclusive = -1; //negative one for first iteration.
            while (true)
            {
                int lastProcessedID = -1;
                foreach (DictionaryDTO item in this.SelectPage(startIDExclusive, pageSize))
                {
                    lastProcessedID = item.ID;
                    // A row matches when its source file and chunk ID equal any entry, so every
                    // fragment of a listed chunk is returned. The set is scanned in full for each
                    // row.
                    if (filter.Any(cd => cd.SourceFileGUID == item.Description.SourceFileGUID && cd.ChunkID == item.Description.ChunkID))
                    {
                        yield return item;
                    }
                }
                //This test happens once the page has been scanned
                if (lastProcessedID != -1) //if this page had any rows.
                    startIDExclusive = lastProcessedID;
                else //if the page was empty, there's just nothing more to read, just bail out
                    break;
            }
        }
        public IEnumerable<DictionaryDTO> ReadAll()
        {
            DataTable dt = new DataTable();
            DictionarySchema schema = new DictionarySchema();
            string sql = string.Format("SELECT {0} FROM {1}", schema.Columns, schema.TableName);
            using (DictionaryDatabase db = DictionaryDatabase.OpenForRead(this.DatabaseID, this.Canceller))
            {
                dt = db.ExecuteQuery(sql);
            }
            foreach (DataRow row in dt.Rows)
                yield return new DictionaryDTO(row, DatabaseID.Drive.Caption);
        }
        /// <summary>
        /// Returns at most count rows with ID above startIDExclusive, so callers advance by passing
        /// the ID to continue after.
        /// </summary>
        private IEnumerable<DictionaryDTO> SelectPage(int startIDExclusive, int count)
        {
            DataTable dt = new DataTable();
            DictionarySchema schema = new DictionarySchema();
            string sql = string.Format("SELECT {0} FROM {1} WHERE ID > {2} LIMIT {3}", schema.Columns, schema.TableName, startIDExclusive, count);
            using (DictionaryDatabase db = DictionaryDatabase.OpenForRead(this.DatabaseID, this.Canceller))
            {
                dt = db.ExecuteQuery(sql);
            }
            foreach (DataRow row in dt.Rows)
                yield return new DictionaryDTO(row, DatabaseID.Drive.Caption);
        }
        private IEnumerable<DictionaryDTO> SelectPage(string whereclause, int startIDExclusive, int count)
        {
            DataTable dt = new DataTable();
            DictionarySchema schema = new DictionarySchema();
            string sql = string.Format("SELECT {0} FROM {1} WHERE ID > {2} AND {3} LIMIT {4}", schema.Columns, schema.TableName, startIDExclusive, whereclause, count);
            using (DictionaryDatabase db = DictionaryDatabase.OpenForRead(this.DatabaseID, this.Canceller))
            {
                dt = db.ExecuteQuery(sql);
            }
            foreach (DataRow row in dt.Rows)
                yield return new DictionaryDTO(row, DatabaseID.Drive.Caption);
        }
        /// <summary>
        /// Returns "logical" file size (length of dictionary data proper)
        /// </summary>
        public long GetStorageSize(int fragStoreHeaderSize, int clusterSize)
        {
            // Each fragment adds fragStoreHeaderSize bytes. Each repository total is rounded up to
            // whole clusters by integer division, and then all repositories are summed. With
            // header 16, cluster 4096 and lengths 100 and 5000 in one repository, 116 + 5016 =
            // 5132 bytes rounds up to 8192. clusterSize must be non-zero.
            string storesz = string.Format(
@"
SELECT SUM(StoreSize) AS StoreSize
FROM
(
SELECT ((SUM(Length + {0}) + {1} - 1) / {1}) * {1}  AS StoreSize
FROM FragWarehouse
GROUP BY RepositoryName
)", fragStoreHeaderSize, clusterSize);
            using (DictionaryDatabase db = DictionaryDatabase.OpenForRead(this.DatabaseID, this.Canceller))
            {
                return db.ExecuteScalar(storesz);
            }
        }
    }
}
