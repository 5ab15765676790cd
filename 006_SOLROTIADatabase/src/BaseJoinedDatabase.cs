/*
 * Opens a single SQLite connection to a primary database and attaches a second database under a
 * join name, so that one statement can read or change tables in both. The constructor takes both
 * databases' lock objects, primary first, and holds them for the object's whole lifetime. Dispose
 * detaches, closes and then releases the locks in reverse order. A failure anywhere during
 * construction releases the locks and rethrows. Non-query, scalar and insert calls go through
 * ExecuteCommand.WithRetry, while DataTable queries run once. Dispose warns when waiting to open
 * or the time from opening to disposal exceeds thirty seconds.
 */
using SOLROTIA.Common;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using System;
using System.Data;
using System.Data.SQLite;
using System.Threading;

namespace SOLROTIA.Database
{
    public abstract class BaseJoinedDatabase: IDisposable
    {
        #region Constants
        /// <summary>
        /// Threshold in seconds for both slow warnings in Dispose.
        /// </summary>
        private const short SlowIntervalSeconds = 30;
        #endregion

        #region Declarations
        private DateTime _startExecution;
        /// <summary>
        /// _startOpen marks the start of construction. _openWait therefore includes time spent
        /// waiting for the two locks, not only the SQLite open.
        /// </summary>
        private DateTime _startOpen;
        private TimeSpan _openWait;
        private SQLiteConnectionStringBuilder connectionStringBuilder;
        private SQLiteConnection _CurrentConnection = null;
        /// <summary>
        /// Holds the most recently created internal command. Each join, detach and DataTable query
        /// replaces it, and Dispose disposes whichever one is current.
        /// </summary>
        private SQLiteCommand _cmd = null;
        private bool _isDisposed = false;
        private OperationCanceller _canceller;
        private DatabaseJoinData PrimaryDBJoinData;
        private DatabaseJoinData JoinedDBJoinData;
        protected string ConnectString { get { return connectionStringBuilder.ConnectionString; } }

        #endregion

        #region Constructors

        public BaseJoinedDatabase(DatabaseJoinData primaryDBJoinData,
            DatabaseJoinData joinedDBJoinData, OperationCanceller canceller)
        {
            PrimaryDBJoinData = primaryDBJoinData;
            JoinedDBJoinData = joinedDBJoinData;
            _canceller = canceller;
            
            Construct();
        }


        #endregion

        /// <summary>
        /// Any code holding both locks must take them in this order, primary then joined. Otherwise
        /// two threads can each hold one lock while waiting for the other.
        /// </summary>
        protected void AquireLock()
        {
            Monitor.Enter(PrimaryDBJoinData.BlockingLock);
            Monitor.Enter(JoinedDBJoinData.BlockingLock);
        }
        protected void ReleaseLock()
        {
            Monitor.Exit(JoinedDBJoinData.BlockingLock);
            Monitor.Exit(PrimaryDBJoinData.BlockingLock);
        }
        /// <summary>
        /// Failure is reported as false rather than thrown. Construct turns false into an
        /// exception, which releases the locks.
        /// </summary>
        private bool JoinDatabases()
        {
            bool result = false;

            try
            {
                // The alias is formatted into the SQL because ATTACH cannot bind a schema name;
                // only the path is a parameter. SQLite opens the file itself, so it gets the native path.
                _cmd = new SQLiteCommand(String.Format("ATTACH $DatabasePath as {0}", JoinedDBJoinData.JoinName));
                _cmd.Parameters.AddWithValue("$DatabasePath", SOLROTIA.IO.Path.GetNativePath(JoinedDBJoinData.DatabasePath));
                _cmd.Connection = _CurrentConnection;
               
                _cmd.ExecuteNonQuery();

                result = true;
            }
            catch (Exception ex)
            {
                string message = String.Format("Error joining {0} to {1}",
                    PrimaryDBJoinData.DatabasePath,
                    JoinedDBJoinData.DatabasePath);
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.BackupDll, message, ex, true);
            }



            return result;
        }

        /// <summary>
        /// Unlike JoinDatabases, a failure here is logged and rethrown. Dispose then logs it again
        /// before its finally block still releases the locks.
        /// </summary>
        private bool DetatchDatabases()
        {
            bool result = false;
            try
            {
                _cmd = new SQLiteCommand(String.Format("DETACH Database {0}", JoinedDBJoinData.JoinName));
                _cmd.Connection = _CurrentConnection;

                _cmd.ExecuteNonQuery();

                result = true;
            }
            catch (Exception ex)
            {
                string message = String.Format("Error dettaching {0} to {1}",
                    PrimaryDBJoinData.DatabasePath,
                    JoinedDBJoinData.DatabasePath);
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.BackupDll, message, ex);
                throw;
            }

         

            return result;
        }

        /// <summary>
        /// Runs on the joined connection, so the SQL can name the attached database's tables by
        /// their join prefix. There is no retry here.
        /// </summary>
        public DataTable ExecuteQuery(string sql)
        {
            DataTable dataTable = new DataTable();

            _cmd = new SQLiteCommand(sql);
            _cmd.Connection = _CurrentConnection;
            SQLiteDataAdapter da = new SQLiteDataAdapter(_cmd);
            da.Fill(dataTable);

            return dataTable;
        }

        /// <summary>
        /// Returns a row only when the result has exactly one row. Both zero rows and two or more
        /// rows give null.
        /// </summary>
        public DataRow ExecuteRowQuery(string sql)
        {
            DataTable dataTable = new DataTable();

            _cmd = new SQLiteCommand(sql);
            _cmd.Connection = _CurrentConnection;
            SQLiteDataAdapter da = new SQLiteDataAdapter(_cmd);
            da.Fill(dataTable);

            if (dataTable.Rows.Count == 1)
            {
                return dataTable.Rows[0];
            }

            return null;
        }

        /// <summary>
        /// Null and DBNull both map to -1. A stored -1 therefore cannot be told apart from an empty
        /// result.
        /// </summary>
        public long ExecuteScalar(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            cmd.Connection = _CurrentConnection;
            object result = null;
     
            ExecuteCommand.WithRetry(() => result = cmd.ExecuteScalar());

            if (result != null && result != DBNull.Value)
            {
                return Convert.ToInt64(result);
            }

            return -1;
        }
        
        /// <summary>
        /// The caller's command is rebound to this connection before running, so it joins whatever
        /// transaction or attachment state the connection has.
        /// </summary>
        public int ExecuteNonQuery(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            cmd.Connection = _CurrentConnection;
            int result = -1;
          
                ExecuteCommand.WithRetry(() => result = cmd.ExecuteNonQuery());
 
            return result;
        }

        /// <summary>
        /// Returns last_insert_rowid from this same connection, read right after the insert and
        /// converted to Int32.
        /// </summary>
        internal int ExecuteInsert(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            ExecuteNonQuery(cmd);

            return GetLastRowID();
        }
        private int GetLastRowID()
        {
            SQLiteCommand cmd = SQLiteCommandPool.Get("SELECT last_insert_rowid()");
            cmd.Connection = _CurrentConnection;
            
            object insertedRow = null;
            
            try
            {            
                ExecuteCommand.WithRetry(() => insertedRow = cmd.ExecuteScalar());               
            }
            catch
            {
                throw;
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }
            
            return Convert.ToInt32(insertedRow);
        }

        /// <summary>
        /// The finally block disposes and clears the connection even if Close throws, so a later
        /// CreateConnection call finds no connection in place.
        /// </summary>
        protected virtual void CloseConnection()
        {
            if (_CurrentConnection == null)
            {
                throw new DatabaseConnectionNotEstablishedException();
            }

            try
            {
                _CurrentConnection.Close();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.BackupDll, "Error closing connection", ex);
                throw ex;
            }
            finally
            {
                _CurrentConnection.Dispose();
                _CurrentConnection = null;
            }
        }
        
        /// <summary>
        /// Order matters. The locks are taken first, then the connection string is built, the
        /// connection opened and the second database attached. _openWait is fixed only after the
        /// attach succeeds. Any exception, including a join failure, releases both locks before
        /// being rethrown.
        /// </summary>
        private void Construct()
        {
            try
            {
                _startOpen = DateTime.Now;
                AquireLock();          
                SetupConnectionString();
                CreateConnection();

                if (!JoinDatabases())
                {
                    throw (new Exception("Cannot Join Databases"));
                }
                _openWait = DateTime.Now.Subtract(_startOpen);
                _startExecution = DateTime.Now;

            }
            catch
            {
                ReleaseLock();
                throw;
            }
        }

        /// <summary>
        /// Cancellation is checked before the first open, and the connection is discarded if a
        /// cancel is pending. ReadOnly or Locked failures are retried after 2100 ms waits. Failures
        /// 1 to 4 wait and retry, and the fifth is logged and thrown. That gives at most five open
        /// attempts and about 8.4 seconds of waiting. Any other SQLite error is thrown at once.
        /// </summary>
        protected virtual void CreateConnection()
        {
            if (_CurrentConnection != null)
            {
                throw new DatabaseConnectionAlreadyEstablishedException();
            }
            _CurrentConnection = new SQLiteConnection(ConnectString);

            if (EngineState.Instance.RestoreCancel
                || (_canceller != null && _canceller.IsCancellationPending))
            {
                _CurrentConnection = null;
                throw new CancelException();
            }

            int retryCount = 0;
            bool retry = false;
            
            do
            {
                try
                {
                    _CurrentConnection.Open();
                    retry = false;
                }
                catch (SQLiteException se)
                {
                    //it is accepted to receive a 6/8 if the database is busy
                    if (se.ResultCode == SQLiteErrorCode.ReadOnly ||
                        se.ResultCode == SQLiteErrorCode.Locked)
                    {
                        //wait for 2 more seconds.  this will be the max wait, retry after that
                        //is to mitigate one-time anomalies
                        retryCount++;
                        if (retryCount < 5)
                        {
                            EngineState.WorkWait(2100, _canceller);
                            retry = true;
                        }
                        else
                        {
                            LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.BackupDll,
                                "Error opening connection to db after 5 tries", se);
                            retry = false;
                            throw se;
                        }

                    }
                    else
                    {
                        throw se;
                    }
                }
            }while (retry);
        }

        #region FirstTable Methods

        /// <summary>
        /// The data source is the primary database only, since the joined one is attached
        /// afterwards. FailIfMissing is false, so a missing primary file does not fail the open.
        /// The journal is turned off.
        /// </summary>
        protected virtual void SetupConnectionString()
        {
            connectionStringBuilder = new SQLiteConnectionStringBuilder();
            connectionStringBuilder.DefaultTimeout = 120;
            connectionStringBuilder.Pooling = true;
            connectionStringBuilder.PageSize = 4096;
            connectionStringBuilder.CacheSize = 5000;
            connectionStringBuilder.JournalMode = SQLiteJournalModeEnum.Off;
            connectionStringBuilder.SyncMode = SynchronizationModes.Normal;

            connectionStringBuilder.DataSource = PrimaryDBJoinData.DatabasePath;
            connectionStringBuilder.FailIfMissing = false;

        }

        #endregion

        /// <summary>
        /// A second call returns immediately. The detach and close run before the locks are
        /// released in finally. If either throws, the exception is logged and rethrown, and the
        /// slow warnings below are skipped. The execution duration runs from the end of
        /// construction to this call.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            try
            {
                DetatchDatabases();
                CloseConnection();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.BackupDll, "Unable to close database connection", ex);
                throw;
            }
            finally
            {
                ReleaseLock();   
                _cmd.Dispose();
                _cmd = null;   
                _isDisposed = true;
            }
            double durationSeconds = _openWait.TotalSeconds;
            if (durationSeconds > SlowIntervalSeconds)
            {
                LANVADEXLogger.Warn(LogKey.BackupDB, String.Format
                    ("Open database is slow - {0} seconds {1} ", durationSeconds, "NA"));
            }
            TimeSpan duration = DateTime.Now.Subtract(_startExecution);
            durationSeconds = duration.TotalSeconds;
            if (durationSeconds > SlowIntervalSeconds)
            {
                LANVADEXLogger.Warn(LogKey.BackupDB, String.Format
                    ("Slow query - {0} seconds {1} ", durationSeconds, "NA"));
            }
        }

        
    }
}
