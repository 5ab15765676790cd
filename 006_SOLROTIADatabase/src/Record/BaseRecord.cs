/*
 * Base for table records that holds an integer Id, a schema definition and a log key. Its Insert,
 * Update, Delete and Select throw InvalidOperationException unless a subclass overrides them.
 * MapData fills only Id from a row. GetSqlParam takes a SQLiteParameter from a pool and sets its
 * value.
 */
using System;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Logging;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Database.Schema;

namespace SOLROTIA.Database.Record
{
    public class BaseRecord
    {
        public int Id { get; set; }
        protected SchemaDefinition SchemaDefinition;
        protected LogKey _logKey { get; private set; }

        public BaseRecord(SchemaDefinition schemaDefinition, LogKey logKey)
        {
            Id = 0;
            SchemaDefinition = schemaDefinition;
            _logKey = logKey;
        }

        public virtual int Insert()
        {
            // Calling the base implementation throws, so any record type that persists must
            // override it.
            throw new InvalidOperationException();
        }

        public virtual bool Update()
        {
            throw new InvalidOperationException();
        }

        public virtual bool Delete()
        {
            throw new InvalidOperationException();
        }

        public virtual void Select()
        {
            throw new InvalidOperationException();
        }

        public virtual void MapData(DataRow dr)
        {
            if (dr != null)
            {
                // A null row leaves Id unchanged. Convert.ToInt32 throws on a DBNull Id.
                Id = Convert.ToInt32(dr["Id"]);
            }
        }

        public virtual void ResetObject()
        {
            // Returns Id to 0, the same value the constructor sets.
            Id = 0;
        }

        public static SQLiteParameter GetSqlParam(DbType dbType, string paramToken, object paramValue)
        {
            // The parameter is requested from SQLiteParameterPool by token and type, and only its
            // Value is assigned here.
            SQLiteParameter param = SQLiteParameterPool.Get(paramToken, dbType);
            param.Value = paramValue;
            return param;
        }
    }
}
