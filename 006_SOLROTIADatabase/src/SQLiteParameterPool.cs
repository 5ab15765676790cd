/*
 * Recycles SQLiteParameter objects through an ObjectPool built with a size of 50. Get hands out a
 * pooled or new parameter with its name, source column and value cleared, then sets the name and
 * type. Free returns a parameter to the pool and ignores null.
 */
using System.Data;
using System.Data.SQLite;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Database
{
    public static class SQLiteParameterPool
    {
        private static readonly ObjectPool<SQLiteParameter> _pool = new ObjectPool<SQLiteParameter>(50);
        

        public static SQLiteParameter Get(string parameterName, DbType databaseType)
        {
            SQLiteParameter item = Get();
            item.ParameterName = parameterName;
            item.DbType = databaseType;
            return item;
        }

        static SQLiteParameter Get()
        {
            var item = _pool.Get();

            // When the pool gives back null, a new parameter is created.
            if (item == null)
            {
                item = new SQLiteParameter();
            }

            item.ParameterName = "";
            item.SourceColumn = "";
            item.Value = null;

            return item;
        }
        
        public static void Free(SQLiteParameter item)
        {
            if (item != null)
            {
                _pool.Free(item);
            }
        }

        public static void LogStats()
        {
            _pool.LogStats();
        }
    }
}
