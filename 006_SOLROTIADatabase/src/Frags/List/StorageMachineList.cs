/*
 * Static queries over the StorageMachines table that return counts, storage-name Guids, row IDs
 * and RSV request/response timestamps. Most methods go through FragsHelper with an
 * OperationCanceller. The rebuild variants instead open FragsDatabase.OpenForRebuild directly and
 * dispose it in a using block. Dates are embedded into the SQL text via ToSqliteDateString.
 * Storage names come back as text and are parsed into Guid values row by row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.Database.Schema;
using SOLROTIA.Logging;

namespace SOLROTIA.Database.Frags.List
{
    public class StorageMachineList
    {
        /// <summary>
        /// Counts rows whose Created is strictly earlier than the passed date, so the comparison is
        /// less-than whatever the parameter name suggests. The scalar is unboxed straight to int.
        /// </summary>
        public static int GetExpectedVerifedCount(DateTime createdAfter, OperationCanceller canceller)
        {
            string sql = string.Format("SELECT COUNT(StorageName) FROM StorageMachines WHERE Created < '{0}'", createdAfter.ToSqliteDateString());
            return ((int)FragsHelper.ExecuteScalar(sql, canceller));
        }

        public static int GetActualVerifiedCount(DateTime lastResponseAfter, OperationCanceller canceller)
        {
            // One date fills both placeholders, so a machine counts only if it responded after the
            // date and was also created before it. Machines added after the cutoff are therefore
            // excluded here just as in GetExpectedVerifedCount.
            string sql = string.Format("SELECT COUNT(StorageName) FROM StorageMachines WHERE LastRSVResponse > '{0}' AND Created < '{0}'", lastResponseAfter.ToSqliteDateString());
            return ((int)FragsHelper.ExecuteScalar(sql, canceller));
        }

        public static IEnumerable<RSVData> GetAllMachinesPendingRSVResponse(OperationCanceller canceller, bool isForRebuild = false)
        {
            // A machine is pending when its last request is newer than its last response, or when
            // it has a request but no response at all. A NULL response makes the first comparison
            // NULL in SQL, which is why the second clause is needed.
            string sql = "SELECT StorageName, LastRSVRequest, LastRSVResponse FROM StorageMachines WHERE LastRSVRequest > LastRSVResponse OR (LastRSVRequest IS NOT NULL AND LastRSVResponse IS NULL)";
            // Rebuild callers get the rebuild connection, which takes no canceller. Because this
            // is an iterator, the connection opens only when enumeration starts and is disposed
            // when enumeration ends or the enumerator is disposed.
            using (var db = isForRebuild ? FragsDatabase.OpenForRebuild() : FragsDatabase.OpenForRead(canceller))
            {
                foreach (DataRow dr in db.ExecuteQuery(sql).Rows)
                {
                    // A missing timestamp becomes the current culture calendar's minimum supported
                    // date rather than a null. Callers therefore see a very early date for a
                    // machine that was never requested or never answered.
                    yield return new RSVData()
                        {
                            StorageName = new Guid(dr["StorageName"].ToString()),
                            LastRSVRequest = dr["LastRSVRequest"] == DBNull.Value ? System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime : DateTime.Parse(dr["LastRSVRequest"].ToString()),
                            LastRSVResponse = dr["LastRSVResponse"] == DBNull.Value ? System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime : DateTime.Parse(dr["LastRSVResponse"].ToString())
                        };
                }
            }
        }

        public static int GetMachinesPendingRSVCount(OperationCanceller canceller)
        {
            // Uses the same pending filter as GetAllMachinesPendingRSVResponse but loads the whole
            // rows and counts them here, so the two filters must be changed together.
            string sql = "SELECT StorageName, LastRSVRequest, LastRSVResponse FROM StorageMachines WHERE LastRSVRequest > LastRSVResponse OR (LastRSVRequest IS NOT NULL AND LastRSVResponse IS NULL)";
            DataTable dt = FragsHelper.ExecuteQuery(sql, canceller);
            return dt.Rows.Count;
        }

        public static IEnumerable<RSVData> GetAllByLastRSVResponseDate(
            DateTime lastResponseBefore, OperationCanceller canceller)
        {
            // Selects machines that never responded, or whose last response predates the cutoff,
            // limited to machines created before that same cutoff.
            string sql = string.Format("SELECT StorageName, LastRSVRequest, LastRSVResponse FROM StorageMachines WHERE (LastRSVResponse IS NULL OR LastRSVResponse < '{0}') AND Created < '{0}'", lastResponseBefore.ToSqliteDateString());
            // The query runs only when enumeration begins, since this method is an iterator.
            DataTable dt = FragsHelper.ExecuteQuery(sql, canceller);

            foreach (DataRow dr in dt.Rows)
            {
                yield return new RSVData()
                {
                    StorageName = new Guid(dr["StorageName"].ToString()),
                    LastRSVRequest = dr["LastRSVRequest"] == DBNull.Value ? System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime : DateTime.Parse(dr["LastRSVRequest"].ToString()),
                    LastRSVResponse = dr["LastRSVResponse"] == DBNull.Value ? System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime : DateTime.Parse(dr["LastRSVResponse"].ToString())
                };
            }
        }

        public static IEnumerable<Guid> GetAllNotSentRSVRequestForRebuild()
        {
            // Machines for which no RSV request has been recorded yet, read over the rebuild
            // connection.
            string sql = "SELECT StorageName FROM StorageMachines WHERE LastRSVRequest IS NULL";
            using (var db = FragsDatabase.OpenForRebuild())
            {
                foreach (DataRow dr in db.ExecuteQuery(sql).Rows)
                {
                    yield return new Guid(dr["StorageName"].ToString());
                }
            }
        }

        public static int GetCountWhereHasRespondedForRebuild()
        {
            string sql = "SELECT COUNT(StorageName) FROM StorageMachines WHERE LastRSVResponse IS NOT NULL";
            using (var db = FragsDatabase.OpenForRebuild())
            {
                // Counts every machine with any recorded response, regardless of date.
                return ((int)db.ExecuteScalar(sql));
            }
        }

        public static IEnumerable<Guid> GetAllStorageMachines(OperationCanceller canceller)
        {
            string sql = "SELECT StorageName FROM StorageMachines";
            DataTable dt = FragsHelper.ExecuteQuery(sql, canceller);

            // Select() with no filter returns all rows of the table.
            foreach (DataRow dr in dt.Select())
            {
                yield return new Guid(dr["StorageName"].ToString());
            }
        }

        public static int SelectMachineIDByStorageName(Guid machineStorageName, OperationCanceller canceller, bool isRebuild = false)
        {
            // The Guid is written in its default hyphenated form, so a match needs StorageName
            // stored in that same text form.
            string sql = "SELECT ID FROM StorageMachines WHERE StorageName = '" + machineStorageName.ToString() + "'";
            using (var db = isRebuild ? FragsDatabase.OpenForRebuild() : FragsDatabase.OpenForRead(canceller))
            {
                return ((int)db.ExecuteScalar(sql));
            }
        }

        public static Guid[] SelectStorageNamesAddedSince(DateTime addedSince, OperationCanceller canceller)
        {
            // Strictly after the date: a machine created exactly at addedSince is not returned.
            string sql = "SELECT StorageName FROM StorageMachines WHERE Created > '{0}'";
            DataTable dt = FragsHelper.ExecuteQuery(string.Format(sql, addedSince.ToSqliteDateString()), canceller);
            // When no machine qualifies, the method returns null rather than an empty array, so
            // callers must check for null.
            if (dt.Rows.Count > 0)
            {
                Guid[] mGuids = new Guid[dt.Rows.Count];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The direct string cast requires the column value to be a string; a DBNull
                    // value would throw InvalidCastException.
                    mGuids[i] = new Guid((string)dt.Rows[i]["StorageName"]);
                }

                return mGuids;
            }

            return null;
        }

        public static List<Guid> SelectStorageNames(OperationCanceller canceller)
        {
            string sql = "SELECT StorageName FROM StorageMachines";
            DataTable dt = FragsHelper.ExecuteQuery(sql, canceller);

            // With no rows in the table, this returns an empty list, never null.
            List<Guid> mGuids = new List<Guid>();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                mGuids.Add(new Guid((string)dt.Rows[i]["StorageName"]));
            }

            return mGuids;
        }

        public static List<Guid> GetUnverifiable(int verificationsMissed, OperationCanceller canceller)
        {
            // The comparison is strictly greater: with verificationsMissed = 3, a machine that
            // missed 4 is returned but one that missed 3 is not.
            DataTable result = FragsHelper.ExecuteQuery("SELECT StorageName FROM StorageMachines WHERE VerificationsMissed > " + verificationsMissed, canceller);
            List<Guid> machinesGuids = new List<Guid>();
            if (result.Rows.Count > 0)
            {
                foreach (DataRow dr in result.Rows)
                {
                    // Index 0 is the only selected column, StorageName.
                    machinesGuids.Add(new Guid(dr[0].ToString()));
                }
            }

            return machinesGuids;
        }

        /// <summary>
        /// Selects the machine guid by machineid.
        /// </summary>
        /// <param name="id">The id of the name to select.</param>
        /// <param name="canceller">The canceller.</param>
        /// <exception cref="InvalidStorageMachineIDException"></exception>
        public static Guid SelectStorageNameByMachineID(int id, OperationCanceller canceller)
        {
            string sql = "SELECT StorageName FROM StorageMachines WHERE ID = " + id;
            DataRow dr = FragsHelper.ExecuteRowQuery(sql, canceller);
            // A null row means no machine has this ID. The failure is logged under
            // DatabaseConnectionError with one exception instance, and a separate instance is
            // thrown to the caller.
            if (dr == null)
            {
                LANVADEXLogger.Error(LogKey.DatabaseConnectionError,
                                "error during SelectStorageNameByMachineID.  MachineID = " + id,
                                new InvalidStorageMachineIDException(id));
                throw new InvalidStorageMachineIDException(id);
            }

            return new Guid(dr["StorageName"].ToString());
        }
    }
}
