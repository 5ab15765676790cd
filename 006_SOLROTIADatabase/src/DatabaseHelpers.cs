/*
 * Provides shared database plumbing: a pool that hands out reset SQLiteCommand objects and takes
 * them back together with their parameters, a drive worker that inserts or updates one Drives
 * record per drive it is given, a quote-escaping helper, a retry wrapper for read-only failures,
 * and a result holder for integrity checks. Commands taken from SQLiteCommandPool.Get should go
 * back through Free, so that their parameters also return to SQLiteParameterPool.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Database
{
    public static class SQLiteCommandPool
    {
        private static ObjectPool<SQLiteCommand> _pool = new ObjectPool<SQLiteCommand>(10);

        public static SQLiteCommand Get(string sqlText)
        {
            var command = Get();
            command.CommandText = sqlText;
            return command;
        }

        private static SQLiteCommand Get()
        {
            SQLiteCommand command = _pool.Get();
            if (command == null)
            {
                command = new SQLiteCommand();
            }

            // Free does not clear a command before pooling it, so every setting a previous user
            // may have changed is reset here; this makes a reused command behave like a new one.
            command.CommandText = "";
            command.CommandType = System.Data.CommandType.Text;
            command.Connection = null;
            command.Parameters.Clear();
            command.UpdatedRowSource = System.Data.UpdateRowSource.None;
            return command;
        }

        public static void Free(SQLiteCommand item)
        {
            if (item != null)
            {
                // Parameters go back to their own pool but stay in the command's collection until
                // the next Get clears it.
                foreach (SQLiteParameter param in item.Parameters)
                {
                    SQLiteParameterPool.Free(param);
                }

                _pool.Free(item);
            }
        }

        private static void FreeNoPool(SQLiteCommand item)
        {
            item.Dispose();
        }


        public static void ReleaseAll()
        {
            _pool.ReleaseAll();
        }

        public static void LogStats()
        {
            _pool.LogStats();
        }
    }

    public class DriveTableUpdater : SOLROTIA.Common.Computer.ILifeboatDriveWorker
    {
        public List<Record.Drives> DrivesAddedOrUpdated { get; private set; }
        private bool isForRebuild;

        public DriveTableUpdater(bool forRebuild = false)
        {
            DrivesAddedOrUpdated = new List<Record.Drives>();
            isForRebuild = forRebuild;
        }

        #region ILifeboatDriveWorker Members

        /// <summary>
        /// The drive is found by volume serial number, so a drive that now has a different letter
        /// updates its existing row instead of adding a new one. Both paths mark the drive
        /// Connected and add it to DrivesAddedOrUpdated, and the method always returns true.
        /// </summary>
        public bool DoDriveWork(SOLROTIA.Common.Computer.LifeboatDrive ld)
        {
            var driveRecord = Record.Drives.SelectByVSN(ld.VolumeSerialNumber, isForRebuild);
            if (driveRecord == null)
            {
                driveRecord = new Record.Drives();
                driveRecord.Letter = ld.Caption;
                driveRecord.VSN = ld.VolumeSerialNumber;
                driveRecord.State = Record.Drives.DriveState.Connected;

                driveRecord.Insert(isForRebuild);
            }
            else
            {
                driveRecord.Letter = ld.Caption;
                driveRecord.State = Record.Drives.DriveState.Connected;
                driveRecord.Update(isForRebuild);
            }

            DrivesAddedOrUpdated.Add(driveRecord);
            return true;
        }

        #endregion
    }

    public class DBHelper
    {
        public static string SqlEncode(string s)
        {
            if (s == null)
            {
                throw new SOLROTIA.Common.Exceptions.NullOrEmptySourceNameException();
            }

            // Doubles each single quote so the text can sit inside a quoted SQL literal; for
            // example, it's becomes it''s.
            return s.Replace("'", "''");
        }


    }

    internal static class ExecuteCommand
    {
        public static void WithRetry(Action executeCommand)
        {
            const int retries = 5;
            const int delayMS = 3871; // Odd number

            int iCount = 0;
            // The post-increment makes iCount 1 on the first try, so five attempts are allowed.
            // When the fifth attempt fails with ReadOnly, iCount is 5 and the wrapped exception is
            // thrown instead of sleeping, which caps the waiting at four sleeps of 3871 ms.
            while (iCount++ < retries)
            {
                try
                {
                    executeCommand();
                    break;
                }
                catch (SQLiteException exception)
                {
                    if (exception.ResultCode == SQLiteErrorCode.ReadOnly)
                    {
                        if (iCount >= retries)
                        {
                            throw new SQLiteException(SQLiteErrorCode.ReadOnly, String.Format("Unable to execute command after {0} attempts", iCount));
                        }

                        Thread.Sleep(delayMS);
                        continue;
                    }
                    // Any other SQLite error is rethrown at once, and exceptions that are not
                    // SQLiteException are not caught.
                    throw;
                }
            }
        }

        public static void WithoutRetry(Action executeCommand)
        {
            executeCommand();
        }
    }

    public class IntegrityCheckResult
    {
        public readonly bool Success = false;
        public readonly string Message = "";

        public IntegrityCheckResult(bool success, string message = "ok")
        {
            Success = success;
            Message = message;
        }
    }
}
