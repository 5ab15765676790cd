/*
 * Provides filtered, paged enumerations of ProtectedFiles rows as ClientSourceFile records. Each
 * static factory builds a WHERE clause from its arguments and passes it to a private constructor,
 * which wraps it in a SELECT that left-joins Drives to add the drive letter and VSN. Nothing is
 * read at construction: GetEnumerator hands the stored statement, the key column pfr.Id and the
 * canceller to BackupDBPageEnumerator, which does the reading. Only GetAll binds a specific
 * BackupDatabase; the other factories leave databaseInstance null, so the enumerator overload
 * without a database is used.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.SqlTypes;

using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Paging;
using SOLROTIA.Database.Schema;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Backup.List
{
	public class PagedCSFList : CancellableObject, IEnumerable<ClientSourceFile>
    {
        /// <summary>
        /// Set only by the constructor taking a BackupDatabase; null selects the enumerator
        /// overload that takes no database.
        /// </summary>
        private BaseDatabase databaseInstance = null;
        private String SQLSelectStatment = "";

        private PagedCSFList(OperationCanceller oc)
            : base(oc)
        {
            ClientSourceFilesSchema schema = new ClientSourceFilesSchema();
			SQLSelectStatment = String.Format("SELECT pfr.{0},Letter, VSN as DriveVSN FROM ProtectedFiles pfr " +
				                                        "LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId",
				                                        schema.Columns);

        }

        private PagedCSFList(BackupDatabase db, OperationCanceller oc)
            : base(oc)
        {
            // The LEFT OUTER JOIN below keeps files whose DriveId has no Drives row, with Letter
            // and DriveVSN coming back null.
            this.databaseInstance = db;

            ClientSourceFilesSchema schema = new ClientSourceFilesSchema();
			SQLSelectStatment = String.Format("SELECT pfr.{0},Letter, VSN as DriveVSN FROM ProtectedFiles pfr " +
				                                        "LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId",
				                                        schema.Columns);
        }

		private PagedCSFList(String whereClause, OperationCanceller oc)
		   : base(oc)
		{
            ClientSourceFilesSchema schema = new ClientSourceFilesSchema();
			// The clause is inserted as given, so callers must escape any values they place in it.
			SQLSelectStatment = String.Format("SELECT pfr.{0},Letter, VSN as DriveVSN FROM ProtectedFiles pfr " +
				                                      "LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId WHERE {1}",
				                                      schema.Columns, whereClause);
		}

        private PagedCSFList(String whereClause, String orderByClause, OperationCanceller oc)
            : base(oc)
        {
            ClientSourceFilesSchema schema = new ClientSourceFilesSchema();
            SQLSelectStatment = String.Format("SELECT pfr.{0},Letter, VSN as DriveVSN FROM ProtectedFiles pfr " +
				                                      "LEFT OUTER JOIN Drives d ON d.Id = pfr.DriveId WHERE {1}",
				                                      schema.Columns, whereClause);
        }

        /// <summary>
        /// Each call returns a new enumerator, so every foreach starts over from the first page of
        /// the stored statement.
        /// </summary>
        public IEnumerator<ClientSourceFile> GetEnumerator()
        {
            if (this.databaseInstance != null)
            {
                return new BackupDBPageEnumerator<ClientSourceFile>(SQLSelectStatment, "pfr.Id", this.databaseInstance, Canceller);
            }
            else
            {
                return new BackupDBPageEnumerator<ClientSourceFile>(SQLSelectStatment, "pfr.Id", Canceller);
            }
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            if (this.databaseInstance != null)
            {
                return new BackupDBPageEnumerator<ClientSourceFile>(SQLSelectStatment, "pfr.Id", this.databaseInstance, Canceller);
            }
            else
            {
                return new BackupDBPageEnumerator<ClientSourceFile>(SQLSelectStatment, "pfr.Id", Canceller);
            }
        }

		public static PagedCSFList GetAll(BackupDatabase db, OperationCanceller oc)
        {
			return new PagedCSFList(db, oc);
		}

		public static PagedCSFList GetPrincipleBySourceNameBeginsWith(String sourceNameBeginsWith, String driveVSN, OperationCanceller oc)
        {
            // Placeholders are filled out of order: the VSN goes into {1} and the encoded prefix
            // into {0}, followed by %, so "C:\Doc" matches SourceName like 'C:\Doc%'.
            String where = String.Format("FileStateID = 1 AND VSN = '{1}' AND SourceName like '{0}%' ", DBHelper.SqlEncode(sourceNameBeginsWith), EscapeQuotes(driveVSN));
            return new PagedCSFList(where, oc);
        }

        public static PagedCSFList GetAllNotDeletedFilesByDrive(String driveVSN, OperationCanceller oc)
        {
            return new PagedCSFList(String.Format(" FileStateID <> 2 AND VSN = '{0}'", EscapeQuotes(driveVSN)), oc);
        }

        public static PagedCSFList GetAllNonDeletedFiles(String folder, OperationCanceller oc)
        {
            String where = "FileStateID <> 2";
            
            if (folder != null)
            {
                // Drops the first two characters and lowercases the rest, so "C:\Data" becomes
                // "\data", which is compared with LOWER(Path); a folder shorter than two
                // characters throws ArgumentOutOfRangeException.
                String normalizedPath = folder.Substring(2).ToLower();

                where += String.Format(" AND pfr.ID IN (SELECT FileID FROM ProtectedFileLineage WHERE DirectoryID = (SELECT ID FROM Directories WHERE LOWER(Path) = '{0}') AND DriveID = d.ID)", EscapeQuotes(normalizedPath));
            }

            return new PagedCSFList(where, oc);
        }

        public static PagedCSFList GetAllPrincipleFilesAndInsufficientSpace(OperationCanceller oc)
        {
            String where = "FileStateID = 1 AND ProcessStateID = 4";
            return new PagedCSFList(where, oc);
        }

        public static PagedCSFList GetAllPrincipleFilesAndUnableToProcess(OperationCanceller oc)
        {
            String where = "FileStateID = 1 AND ProcessStateID = 5";
            return new PagedCSFList(where, oc);
        }

        public static PagedCSFList GetByModifiedDateRange(DateTime dateFrom, DateTime dateTo, OperationCanceller oc)
        {
            // Each range is half-open, from inclusive and to exclusive, and a row qualifies if any
            // one of the three modified dates falls inside it.
            String where = String.Format("((FileStateModifiedDate >= '{0}' and FileStateModifiedDate < '{1}') OR (ProcessStateModifiedDate >= '{0}' and ProcessStateModifiedDate < '{1}')OR (DecayRatingModifiedDate >= '{0}' and DecayRatingModifiedDate < '{1}'))",
                                         dateFrom.ToSqliteDateString(), dateTo.ToSqliteDateString());

            return new PagedCSFList(where, oc);
        }

        public static PagedCSFList GetOnceProtectedByModifiedDateRange(DateTime dateFrom, DateTime dateTo, OperationCanceller oc)
        {
            // Adds the same range test as GetByModifiedDateRange, restricted to rows whose
            // DatePackaged is later than SqlDateTime.MinValue.
            String where = String.Format("((FileStateModifiedDate >= '{0}' and FileStateModifiedDate < '{1}') OR (ProcessStateModifiedDate >= '{0}' and ProcessStateModifiedDate < '{1}')OR (DecayRatingModifiedDate >= '{0}' and DecayRatingModifiedDate < '{1}'))  AND DatePackaged > '{2}'",
                                         dateFrom.ToSqliteDateString(), dateTo.ToSqliteDateString(), ((DateTime)SqlDateTime.MinValue).ToSqliteDateString());

            return new PagedCSFList(where, oc);
        }

        public static PagedCSFList GetByFileState(Shared.FileState filestate, OperationCanceller oc)
        {
            // The enum's integer value is written straight into the clause.
            String where = "FileStateID = " + (int)filestate;
            return new PagedCSFList(where, oc);
        }

        public static PagedCSFList GetPotentialModified(OperationCanceller oc)
        {
            // The two-day cutoff is taken from the local clock when this factory runs, not when
            // the list is enumerated.
            string where = String.Format("FileStateID = 1 AND SourceName not in (SELECT SourceName FROM ProtectedFiles WHERE FileStateID = 3 AND FileStateModifiedDate > '{0}')", DateTime.Now.AddDays(-2).ToSqliteDateString());
            return new PagedCSFList(where, oc);
        }

        /// <summary>
        /// Counts the whole table described by ClientSourceFilesSchema, independent of any factory
        /// filter.
        /// </summary>
        public static int RowCount(OperationCanceller canceller)
        {
            ClientSourceFilesSchema schema = new ClientSourceFilesSchema();
            return BackupHelper.RowCount(schema, canceller);
        }

        private static String EscapeQuotes(String value)
        {
            // Doubles single quotes so a value such as O'Neil stays one SQL literal, 'O''Neil';
            // null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
