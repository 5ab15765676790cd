/*
 * Represents one row of the Drives table in the backup database, holding a drive letter, a VSN
 * string and a DriveState. Records are loaded by ID, by VSN or by letter, and written back with
 * Insert or Update. Every query builds its SQL text with single quotes doubled through EscapeSql.
 * SQLite errors are logged rather than thrown, so callers see null, false or the current Id
 * instead of an exception.
 */
using System;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Database.Schema;
using SOLROTIA.Logging;
using SOLROTIA.Database;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Database.Record
{
    public class Drives : BaseRecord
    {
        #region Public Properties

        public String Letter { get; set; }
        public String VSN { get; set; }
        public DriveState State { get; set; }

        #endregion

        public Drives()
            : base(new DrivesSchema(), LogKey.DataLayer)
        {
            // The other constructors chain to this one, so every instance starts from reset
            // defaults before any row is mapped.
            ResetObject();
        }

        public Drives(DataRow dr)
            : this()
        {
            MapData(dr);
        }

        /// <summary>
        /// Loads by ID. If the query throws, the error is logged and the object keeps its reset
        /// defaults; MapData also ignores a null row.
        /// </summary>
        public Drives(int driveID)
            : this()
        {
            DrivesSchema backupLog = new DrivesSchema();
            string sql = String.Format("SELECT {0} FROM Drives WHERE ID = '{1}'", backupLog.Columns, driveID);
            try
            {
                MapData(BackupHelper.ExecuteRowQuery(sql, null));
            }
            catch (SQLiteException ex)
            {
                LANVADEXLogger.Error(LogKey.DataLayer, String.Format("Failure in Drives(int driveId) - SQL = {0}",
                                                            sql), ex);
            }
        }

        /// <summary>
        /// Returns the drive whose VSN matches, or null when no row matches or the query fails.
        /// forRebuild picks the rebuild connection over a normal write connection, and each is
        /// opened with a fresh canceller.
        /// </summary>
        public static Drives SelectByVSN(string VSN, bool forRebuild = false)
        {
            Drives ret = null;
            var drivesSchema = new DrivesSchema();
            var sql = string.Format("SELECT {0} FROM Drives WHERE VSN = '{1}'", drivesSchema.Columns, EscapeSql(VSN));
            try
            {
                using (var db = forRebuild ? BackupDatabase.OpenForRebuild(new OperationCanceller()) : BackupDatabase.OpenForWrite(new OperationCanceller()))
                {
                    var dr = db.ExecuteRowQuery(sql);
                    if (dr != null)
                        ret = new Drives(dr);
                }
            }
            catch (SQLiteException ex)
            {
                LANVADEXLogger.Error(LogKey.DataLayer, string.Format("Failure in Drives.SelectByVSN - SQL = {0}", sql), ex);
            }
            return ret;
        }

        /// <summary>
        /// Looks up a drive by letter through BackupHelper instead of opening a connection here. It
        /// returns null when nothing is found or the query fails.
        /// </summary>
        public static Drives SelectByCaption(string letter)
        {
            Drives ret = null;
            DrivesSchema backupLog = new DrivesSchema();
            string sql = string.Format("SELECT {0} FROM Drives WHERE letter = '{1}'", backupLog.Columns, EscapeSql(letter));
            try
            {
                DataRow dr = BackupHelper.ExecuteRowQuery(sql, null);
                if (dr != null)
                    ret = new Drives(dr);
            }
            catch (SQLiteException ex)
            {
                LANVADEXLogger.Error(LogKey.DataLayer, String.Format("Failure in Drives.SelectByCaption - SQL = {0}",
                                                            sql), ex);
            }
            return ret;
        }

        /// <summary>
        /// Writes Letter and State back for this Id; VSN is left unchanged. It returns true only
        /// when exactly one row changed, so an Id with no matching row gives false.
        /// </summary>
        public bool Update(bool forRebuild = false)
        {
            string sql = String.Format("UPDATE Drives SET Letter = '{0}',  DriveStateID = {1} WHERE ID = {2}",
                EscapeSql(Letter), (int)State, Id);
            bool ret = false;
            try
            {
                using (var db = forRebuild ? BackupDatabase.OpenForRebuild(new OperationCanceller()) : BackupDatabase.OpenForWrite(new OperationCanceller()))
                {
                    if (1 == db.ExecuteNonQuery(sql))
                    {
                        ret = true;
                    }
                }
            }
            catch (SQLiteException ex)
            {
                LANVADEXLogger.Error(LogKey.DataLayer, String.Format("Failure in Drives.Update - SQL = {0}",
                                                            sql), ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Adds a new row and stores the value from ExecuteInsert in Id, then returns it. On a
        /// SQLite error the failure is logged and the Id it already had is returned.
        /// </summary>
        public int Insert(bool forRebuild = false)
        {
            string sql = String.Format("INSERT INTO Drives (Letter, VSN, DriveStateID)" +
                                        "VALUES ('{0}', '{1}', '{2}')",
                                        EscapeSql(Letter), EscapeSql(VSN), (int)State);
            try
            {
                using (var db = forRebuild ? BackupDatabase.OpenForRebuild(new OperationCanceller()) : BackupDatabase.OpenForWrite(new OperationCanceller()))
                {
                    Id = db.ExecuteInsert(sql);
                }
            }
            catch (SQLiteException ex)
            {
                LANVADEXLogger.Error(LogKey.DataLayer, String.Format("Failure in Drives.Insert - SQL = {0}",
                                                            sql), ex);
            }
            return Id;
        }

        public override void MapData(DataRow dr)
        {
            if (dr != null)
            {
                base.MapData(dr);

                Letter = dr["Letter"].ToString();
                VSN = dr["VSN"].ToString();

                // A missing or non-numeric state falls back to Connected rather than failing the
                // whole mapping. A number outside the enum is kept as it is, because the cast does
                // not check it.
                try
                {
                    State = (DriveState)Convert.ToInt32(dr["DriveStateID"].ToString());
                }
                catch
                {
                    State = DriveState.Connected;
                }
            }
        }

        public override void ResetObject()
        {
            base.ResetObject();
            Letter = "";
            VSN = "";
            State = DriveState.Connected;
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside its SQL string literal, for example a'b
        /// becomes a''b; null becomes an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Stored as DriveStateID. Values start at 1, which matches the column default of 1, so a
        /// row inserted without a state reads back as Connected.
        /// </summary>
        public enum DriveState
        {
            Connected = 1,
            NotConnected = 2,
            Unusable = 3,
        }
    }
}
