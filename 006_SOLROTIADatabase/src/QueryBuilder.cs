/*
 * Builds SQL text for the one table described by a SchemaDefinition. Static helpers turn
 * collections into comma-separated lists and into IN or NOT IN clauses over chunk identifiers.
 * Where clauses are appended verbatim after WHERE, and a null or empty clause leaves the statement
 * unfiltered. Each list helper throws ArgumentOutOfRangeException when the collection is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLROTIA.Database.Schema;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.ChunkData;

namespace SOLROTIA.Database
{
    class QueryBuilder
    {
        public SchemaDefinition Schema { get; private set; }

        public QueryBuilder(SchemaDefinition schema)
        {
            this.Schema = schema;
        }

        /*
        Public Query Definitions
        */

        public string GetTotalRowCount()
        {
            return GetRowCount("");
        }

        public string GetRowCount(string whereClause)
        {
            // For table Files and clause Size > 0, this yields Select COUNT(ROWID) FROM Files
            // WHERE Size > 0.
            string sqlrowCountQuery = string.Format("Select COUNT(ROWID) FROM {0}", this.Schema.TableName);
            if (!string.IsNullOrEmpty(whereClause))
            {
                sqlrowCountQuery += " WHERE " + whereClause;                
            }
            return sqlrowCountQuery;
        }

        public string GetVerifyColumns()
        {
            // Selects the schema's columns from at most one row. The statement fails if any listed
            // column is missing from the table.
            return string.Format("SELECT {0} FROM {1} LIMIT 1", this.Schema.Columns, this.Schema.TableName);
        }

        public string GetDelete(string whereClause)
        {
            string deleteQuery = string.Format("DELETE FROM {0}", this.Schema.TableName);
            if (!string.IsNullOrEmpty(whereClause))
            {
                deleteQuery += " WHERE " + whereClause;
            }
            return deleteQuery;
        }

        public string GetDeleteAll()
        {
            return GetDelete("");
        }

        /*
        Helpers
        */

        public static string GetCommaSeparatedStringList(IEnumerable list)
        {
            StringBuilder bldr = new StringBuilder();
            foreach (object item in list)
            {
                bldr.Append("'");
                // Each item is quoted, with embedded quotes doubled, so a and b'c become 'a',
                // 'b''c'; the trailing comma and space are trimmed after the loop.
                bldr.Append(item.ToString().Replace("'", "''"));
                bldr.Append("', ");
            }

            if (bldr.Length >= 2)
            {
                bldr.Remove(bldr.Length - 2, 2);
            }
            else
            {
                throw new ArgumentOutOfRangeException("List must have at least one item.");
            }

            return (bldr.ToString());
        }

        public static string GetCommaSeparatedList(IEnumerable list)
        {
            StringBuilder bldr = new StringBuilder();
            foreach (object item in list)
            {
                // Items are written without quoting, so 1, 2 and 3 give 1, 2, 3.
                bldr.Append(item.ToString());
                bldr.Append(", ");
            }

            if (bldr.Length >= 2)
            {
                bldr.Remove(bldr.Length - 2, 2);
            }
            else
            {
                throw new ArgumentOutOfRangeException("List must have at least one item.");
            }

            return (bldr.ToString());
        }

        public static string GetNewChunkIncludeWhereClause(IEnumerable<ChunkDescription> list, string storageNameField, string chunkIDField)
        {
            StringBuilder resultWhere = new StringBuilder();
              
            resultWhere.AppendFormat("hex({0})||{1}{2} (", storageNameField, chunkIDField, " IN ");
            int count = 0;

            foreach (ChunkDescription item in list)
            {
                ++count;
                // BitConverter.ToString over ToByteArray writes the GUID's bytes as uppercase hex
                // pairs joined by hyphens, in the array's byte order. Removing the hyphens leaves
                // 32 characters, which match SQLite's uppercase hex() of a blob holding the same
                // bytes; the chunk ID follows directly.
                resultWhere.AppendFormat("'{0}{1}' ,", BitConverter.ToString(item.SourceFileGUID.ToByteArray()).Replace("-",""), item.ChunkID);
            }
            if (count > 0)
            {
                // Each entry ends with a space and a comma, so removing the last character drops
                // the final comma before the closing parenthesis is added.
                resultWhere.Remove(resultWhere.Length - 1, 1);
            }
            else
            {
                throw new ArgumentOutOfRangeException("List must have at least one item.");
            }
            resultWhere.Append(")");
            return resultWhere.ToString();
        }

        public static string GetChunkIncludeWhereClause(IEnumerable<ChunkDescription> list, string storageNameField, string chunkIDField)
        {
            return GetChunkWhereClause(list, storageNameField, chunkIDField, true);
        }

        public static string GetChunkExcludeWhereClause(IEnumerable<ChunkDescription> list, string storageNameField, string chunkIDField)
        {
            return GetChunkWhereClause(list, storageNameField, chunkIDField, false);
        }

        private static string GetChunkWhereClause(IEnumerable<ChunkDescription> list, string storageNameField, string chunkIDField, bool isInclude)
        {
            StringBuilder resultWhere = new StringBuilder();

            // Unlike the hex variant, this compares the field's own text with the GUID's default
            // hyphenated string form followed by the chunk ID. isInclude chooses between IN and
            // NOT IN.
            resultWhere.AppendFormat("{0} || {1} {2} (", storageNameField, chunkIDField, isInclude ? " IN " : " NOT IN ");
            int count = 0;

            foreach (ChunkDescription item in list)
            {
                ++count;
                resultWhere.AppendFormat("'{0}{1}' ,", item.SourceFileGUID, item.ChunkID);
            }

            if (count > 0)
            {
                resultWhere.Remove(resultWhere.Length - 1, 1);
            }
            else
            {
                throw new ArgumentOutOfRangeException("List must have at least one item.");
            }
            resultWhere.Append(")");
            return resultWhere.ToString();

        }
    }
}
