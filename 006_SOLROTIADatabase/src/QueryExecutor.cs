using System.Linq;
using System.Data;
using SOLROTIA.Logging;
using System.Data.SQLite;

namespace SOLROTIA.Database
{
    class QueryExecutor
    {
        /// <summary>
        /// With enableConstraints false, the table is placed in a DataSet that has constraints
        /// turned off, so rows that would break the schema (for example, nulls) load without
        /// throwing.
        /// </summary>
        internal static DataTable ExecuteQuery(IDbCommand cmd, bool enableConstraints)
        {
            DataTable itemsTable = new DataTable();
            if (!enableConstraints)
            {
                //This prevents the datatable from trying to make guarantees on populated rows:
                //E.g., StorageName field can name null -- this should be handled by the consumer of the data
                var dataSet = new DataSet();
                dataSet.Tables.Add(itemsTable);
                dataSet.EnforceConstraints = false;
            }

            IDataReader reader = null;
            try
            {
                // Only the ExecuteReader call is retried. Load runs once and is not retried if it
                // fails.
                ExecuteCommand.WithRetry(() =>
                {
                    reader = cmd.ExecuteReader();
                });

                itemsTable.Load(reader);
            }
            finally
            {
                // The reader is closed even when the retry gives up or Load throws.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
            }

            return itemsTable;
        }
    }
}
