/*
 * Lets callers enumerate RestoreFiles rows page by page instead of loading the whole table at
 * once. The two factories build a SELECT over every row or over one RestoreStatus. Each
 * enumeration then hands that SELECT to a RestoreDBPageEnumerator that pages on the Id column.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Database.Schema;
using SOLROTIA.Database.Record;
using SOLROTIA.Database.Paging;
using System.Collections;

namespace SOLROTIA.Database.Restore.List
{
    public class PagedRestoreFileList : IEnumerable<RestoreFiles>
    {
        private string SQLSelectStatment = "";
        /// <summary>
        /// The constructors are private, so instances come only from GetAll or GetByStatus. The
        /// where clause is inserted into the SQL unchanged.
        /// </summary>
        private PagedRestoreFileList(string whereClause)
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            SQLSelectStatment = String.Format("SELECT {0} FROM {1} WHERE {2}",
                schema.Columns, schema.TableName, whereClause);
        }

        private PagedRestoreFileList()
        {
            RestoreFilesSchema schema = new RestoreFilesSchema();
            SQLSelectStatment = String.Format("SELECT {0} FROM {1}",
                schema.Columns, schema.TableName);
        }

        public IEnumerator<RestoreFiles> GetEnumerator()
        {
            // A new enumerator is created on each call, so every foreach runs the paged query
            // again against the current table contents.
            return new RestoreDBPageEnumerator<RestoreFiles>(SQLSelectStatment, "Id");
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return new RestoreDBPageEnumerator<RestoreFiles>(SQLSelectStatment, "Id");
        }

        public static PagedRestoreFileList GetAll()
        {
            return new PagedRestoreFileList();
        }

        public static PagedRestoreFileList GetByStatus(RestoreFiles.RestoreStatusTypes status)
        {
            // The enum value is cast to its integer code and appended to the SQL text.
            return new PagedRestoreFileList("RestoreStatus = " + (int)status);
        }

    }
}
