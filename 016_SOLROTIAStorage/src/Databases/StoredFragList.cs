using System.Collections.Generic;
using System.Data.SQLite;
using SOLROTIA.Common.Threading;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Storage.Databases
{
    /// <summary>
    /// A frag read from an older storage database, with the row it came from.
    /// </summary>
    public class StoredFrag : Frag
    {
        public int RowID { get; set; }

        public StoredFrag(int rowID, FragDescription description, byte[] data)
            : base(description, data)
        {
            RowID = rowID;
        }
    }

    public static class StoredFragList
    {
        /// <summary>
        /// Every frag of the database after rowID (-1 for all), in row order, read lazily until
        /// the canceller is cancelled.
        /// </summary>
        public static IEnumerable<StoredFrag> GetAll(DBIdentifier dbID, int rowID, OperationCanceller oc)
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = IO.Path.GetNativePath(StorageDatabase.GetDBFilePath(dbID)), FailIfMissing = true, ReadOnly = true };
            using (var conn = new SQLiteConnection(builder.ConnectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT ROWID, SourceFileGUID, ChunkID, FragID, Data FROM StoredFrags WHERE ROWID > $RowID ORDER BY ROWID", conn))
                {
                    cmd.Parameters.AddWithValue("$RowID", rowID);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (!oc.IsCancellationPending && reader.Read())
                        {
                            yield return new StoredFrag(reader.GetInt32(0),
                                new FragDescription(reader.GetGuid(1), reader.GetInt32(2), reader.GetInt32(3)),
                                (byte[])reader.GetValue(4));
                        }
                    }
                }
            }
        }
    }
}
