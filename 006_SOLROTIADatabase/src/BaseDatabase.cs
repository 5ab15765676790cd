namespace SOLROTIA.Database
{
    using SOLROTIA.Common.Exceptions;
    using SOLROTIA.Common.Services;
    using SOLROTIA.Common.Threading;
    using SOLROTIA.Database.Schema;
    using SOLROTIA.IO;
    using SOLROTIA.Logging;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;

    using IONet = System.IO;
    using Convert = System.Convert;

    /// <summary>
    /// Base class to manage database interactions.
    /// </summary>
    public abstract class BaseDatabase : IDisposable
    {
        /// <summary>
        /// Used to indicate slow interval in seconds
        /// </summary>
        private const short SlowIntervalSeconds = 30;

        /// <summary>
        /// Suffix delimiter for temp database files
        /// </summary>
        protected const string TEMP_SUFFIX = ".temp";

        /// <summary>
        /// Indicates whether the instance has been disposed.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Indicator whether database was new and was created
        /// </summary>
        private bool _newDatabase;

        private bool IsTransacted;
        private LogKey _logKey;
        private DateTime _startExecution;
        private DateTime _startOpen;
        private TimeSpan _openWait;

        private OperationCanceller _canceller;

        /// <summary>
        /// Database current connection
        /// </summary>
        protected SQLiteConnection _CurrentConnection;

        /// <summary>
        /// Indicates whether Database needs to be recreated in case of Database corruption. For local cache databases, it is 
        /// recreatable and we don't want to take down the application because of local cache database corruption.
        /// </summary>
        protected abstract bool IsDatabaseRecoverable { get; }

        /// <summary>
        /// Gets the database file info.
        /// </summary>
        /// <returns>FileInfo of the instance.</returns>
        public FileInfo DatabaseFileInfo { get; private set; }

        /// <summary>
        /// Gets a value indicating whether database was just created or not.
        /// </summary>
        /// <value>True if database was created.</value>
        public bool IsNewDatabase => _newDatabase;

        protected IEnumerable<string> CreateDatabaseTablesText
        {
            get
            {
                return MyTables.Select(table => table.CreateTableText());
            }
        }

        protected IEnumerable<string> CreateDatabaseIndicesText
        {
            get
            {
                foreach (IEnumerable<string> indexList in MyTables.Select(table => table.CreateIndicesText))
                {
                    foreach (string index in indexList)
                    {
                        yield return index;
                    }
                }
            }
        }

        private object SyncRoot { get; set; }

        /// <summary>
        /// Base connection string builder.
        /// </summary>
        /// <value>SQLiteConnectionStringBuilder instance</value>
        protected SQLiteConnectionStringBuilder ConnectionStringBuilder { get; set; }

        /// <summary>
        /// Current connection string.
        /// </summary>
        /// <value>Connection string</value>
        protected string ConnectString => ConnectionStringBuilder.ConnectionString;

        /// <summary>
        /// Current database transaction.
        /// </summary>
        /// <value>SQLiteTransaction instance.</value>
        protected SQLiteTransaction CurrentTransaction { get; set; }

        /// <summary>
        /// Gets the database schema.
        /// </summary>
        /// <value>Enumeration of DatabaseTableSchema instances.</value>
        public abstract IEnumerable<SchemaDefinition> MyTables { get; }

        /// <summary>
        /// Gets database connection.
        /// </summary>
        /// <returns>SQLiteConnection instance.</returns>
        public virtual SQLiteConnection CurrentConnection()
        {
            return _CurrentConnection;
        }

        /// <summary>
        /// INTERNAL
        /// Constructor.
        /// </summary>
        /// <param name="useTransaction">If true, the database will handle all interaction in a Serializable transaction.</param>
        /// <param name="databaseFileInfo">Instance of the entry in the cache.</param>
        /// <param name="logKey">Log key to use</param>
        /// <param name="syncRoot">Synchronization lock for use on entire database file</param>
        /// <param name="canceller">Operation canceller instance to check for cancellation</param>
        protected BaseDatabase(bool useTransaction, FileInfo databaseFileInfo, LogKey logKey, object syncRoot, OperationCanceller canceller)
        {
            _logKey = logKey;
            SyncRoot = syncRoot;
            this._canceller = canceller;
            this.Construct(useTransaction, databaseFileInfo, logKey);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="useTransaction">If true, the database will handle all interaction in a Serializable transaction.</param>
        /// <param name="databaseFileInfo">Instance of the entry in the cache.</param>
        /// <param name="syncRoot">Synchronization lock for use on entire database file</param>
        /// <param name="logKey">Log key</param>
        protected BaseDatabase(bool useTransaction, FileInfo databaseFileInfo, object syncRoot, LogKey logKey)
        {
            _logKey = logKey;
            SyncRoot = syncRoot;
            Construct(useTransaction, databaseFileInfo, logKey);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="useTransaction">If true, the database will handle all interaction in a Serializable transaction.</param>
        /// <param name="databaseFileInfo">Instance of the entry in the cache.</param>
        protected void Construct(bool useTransaction, FileInfo databaseFileInfo, LogKey logKey)
        {
            try
            {
                _startOpen = DateTime.Now;
                IsTransacted = useTransaction;
                if (SyncRoot != null)
                {
                    Monitor.Enter(SyncRoot);
                }

                if (this._canceller != null && this._canceller.IsCancellationPending)
                {
                    throw new CancelException();
                }

                DatabaseFileInfo = databaseFileInfo;
                SetupConnectionString();

                if (!Directory.Exists(DatabaseFileInfo.DirectoryName))
                {
                    Directory.CreateDirectory(DatabaseFileInfo.DirectoryName);
                }

                if (!DatabaseExists())
                {
                    LANVADEXLogger.Debug(logKey, "Database created");
                    CreateDatabase();
                    VerifyAccessPermissions(DatabaseFileInfo);
                    _newDatabase = true;
                }

                CreateConnection();
                if (IsTransacted)
                {
                    BeginTransaction();
                }

                _openWait = DateTime.Now.Subtract(_startOpen);
                _startExecution = DateTime.Now;
            }
            catch (SQLiteException e)
            {
                if (SQLiteErrorCodeInterpreter.IsBadDatabase(e.ResultCode))
                {
                    Monitor.Exit(SyncRoot);
                    throw new CorruptClientDatabaseException(GetType());
                }

                if (SyncRoot != null)
                {
                    Monitor.Exit(SyncRoot);
                }

                throw;
            }
            catch (Exception e)
            {
                Monitor.Exit(SyncRoot);
                LANVADEXLogger.Error(LogKey.BaseDatabase, "Error in constructing base database", e, true);
                throw e;
            }
        }

        /// <summary>
        /// Ensures that all tables and columns defined in the schema for this database exist.
        /// </summary>
        public void AddMissingTablesAndColumns()
        {
            AddTables(CurrentConnection());
            foreach (SchemaDefinition table in MyTables)
            {
                AddMissingColumns(table);
            }

            AddIndexesAndViews(CurrentConnection());
        }

        public bool VerifySelects()
        {
            try
            {
                foreach (SchemaDefinition table in MyTables)
                {
                    this.ExecuteQuery($"SELECT COALESCE(MAX(ROWID), 0) FROM {table.TableName}");
                }
            }
            catch (SQLiteException e)
            {
                if (SQLiteErrorCodeInterpreter.IsBadDatabase(e.ResultCode))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks for missing columns in a database table and adds schema if needed.
        /// </summary>
        /// <param name="schema">Schema definition of the table</param>
        private void AddMissingColumns(SchemaDefinition schema)
        {
            DataTable tableInfo = ExecuteQuery($"PRAGMA table_info({schema.TableName})");
            var names = schema.ColumnDefinition.Split(',');
            var columns = schema.Columns.Split(',');
            for (int i = 0; i < columns.Length; i++)
            {
                bool found = false;
                foreach (DataRow column in tableInfo.Rows)
                {
                    if (columns[i].ToUpper().Trim() == column["name"].ToString().ToUpper())
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    LANVADEXLogger.Info(LogKey.BaseDatabase, "Database is missing a column: " + names[i].ToUpper());
                    if (names[i].ToUpper().Contains("NOT NULL") && !names[i].ToUpper().Contains("DEFAULT"))
                    {
                        names[i] = names[i].ToUpper().Replace("NOT NULL", "");
                    }

                    if (names[i].ToUpper().Contains("UNIQUE"))
                    {
                        names[i] = names[i].ToUpper().Replace("UNIQUE", "");
                    }

                    ExecuteNonQuery($"ALTER TABLE {schema.TableName} ADD {names[i]}");
                }
            }
        }

        /// <summary>
        /// Executes SQLite integrity check on the database.
        /// </summary>
        /// <returns>Bool if the database integrity is verified</returns>
        public IntegrityCheckResult DoIntegrityCheck()
        {
            try
            {
                DataTable resultTable = ExecuteQuery("pragma integrity_check");
                if (resultTable.Rows.Count > 0)
                {
                    DataRow row = resultTable.Rows[0];
                    if (Convert.ToString(row[0]) == "ok")
                    {
                        return new IntegrityCheckResult(true, "ok");
                    }

                    return new IntegrityCheckResult(false, Convert.ToString(row[0]));
                }

                return new IntegrityCheckResult(false, "pragma integrity_check returned an invalid value");
            }
            catch (SQLiteException e)
            {
                if (SQLiteErrorCodeInterpreter.IsBadDatabase(e.ResultCode))
                {
                    return new IntegrityCheckResult(false, e.ToString());
                }

                throw;
            }
        }

        /// <summary>
        /// Default setup for interacting with local cache sqlite databases.
        /// </summary>
        protected virtual void SetupConnectionString()
        {
            ConnectionStringBuilder = new SQLiteConnectionStringBuilder();
            ConnectionStringBuilder.DefaultTimeout = 120;
            ConnectionStringBuilder.Pooling = true;
            ConnectionStringBuilder.PageSize = 4096;
            ConnectionStringBuilder.CacheSize = 5000;
            ConnectionStringBuilder.JournalMode = SQLiteJournalModeEnum.Persist;
            ConnectionStringBuilder.SyncMode = SynchronizationModes.Normal;
            ConnectionStringBuilder.DataSource = DatabaseFileInfo.FullName;
            ConnectionStringBuilder.FailIfMissing = false;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="sql">Query to be executed on the database</param>
        /// <returns>The Data table as a result of the execution</returns>
        public DataTable ExecuteQuery(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            DataTable dt = null;
            var cmd = SQLiteCommandPool.Get(sql);
            cmd.CommandText = sql;
            try
            {
                dt = ExecuteQuery(cmd);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

            return dt;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="cmd">Query to be executed on the database</param>
        /// <returns>The Data table as a result of the execution</returns>
        internal DataTable ExecuteQuery(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            cmd.Connection = CurrentConnection();
            DataTable dt = null;

            if (!ExecuteWithCorruptionDetection(() =>
            {
                dt = QueryExecutor.ExecuteQuery(cmd, false);
            }, false))
            {
                cmd.Connection = CurrentConnection();
                ExecuteWithCorruptionDetection(() =>
                {
                    dt = QueryExecutor.ExecuteQuery(cmd, false);
                }, true);
            }

            return dt;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="sql">Query to be executed on the database</param>
        /// <returns>The Data table as a result of the execution</returns>
        internal DataRow ExecuteRowQuery(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            var cmd = SQLiteCommandPool.Get(sql);
            DataRow row = null;
            try
            {
                row = ExecuteRowQuery(cmd);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

            return row;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="cmd">Query to be executed on the database</param>
        /// <returns>The Data table as a result of the execution</returns>
        internal DataRow ExecuteRowQuery(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            var dt = ExecuteQuery(cmd);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    return dt.Rows[0];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Executes the query on the database to check if it exists.
        /// </summary>
        /// <param name="sql">Query to be executed on the database.</param>
        /// <returns>True if the executed query returns rows, false otherwise.</returns>
        internal bool ExecuteExists(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            var cmd = SQLiteCommandPool.Get(sql);
            bool exists = false;
            try
            {
                exists = this.ExecuteExists(cmd);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

            return exists;
        }

        /// <summary>
        /// Executes the query on the database to check if it exists. Command should be a scalar query.
        /// </summary>
        /// <param name="cmd">Command to be executed on the database.</param>
        /// <returns>True if the executed query returns rows, false otherwise.</returns>
        public bool ExecuteExists(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            var result = ExecuteScalar(cmd);
            return result > 0;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="sql">Query to be executed on the database</param>
        /// <returns>The ID of the last inserted row</returns>
        public int ExecuteInsert(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            var cmd = SQLiteCommandPool.Get(sql);
            cmd.Connection = CurrentConnection();
            int insertedId = -1;
            try
            {
                insertedId = ExecuteInsert(cmd);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

            return insertedId;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="cmd">Query to be executed on the database</param>
        /// <returns>The ID of the last inserted row</returns>
        internal int ExecuteInsert(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            ExecuteNonQuery(cmd);
            return GetLastRowID();
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="sql">Query to be executed</param>
        /// <returns>Number of rows affected</returns>
        public int ExecuteNonQuery(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            var cmd = SQLiteCommandPool.Get(sql);
            int result = -1;
            try
            {
                result = ExecuteNonQuery(cmd);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

            return result;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="cmd">Query to be executed</param>
        /// <returns>Number of rows affected</returns>
        public int ExecuteNonQuery(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            cmd.Connection = CurrentConnection();
            int result = -1;
            if (!ExecuteWithCorruptionDetection(() =>
            {
                result = cmd.ExecuteNonQuery();
            }, false))
            {
                cmd.Connection = CurrentConnection();
                ExecuteWithCorruptionDetection(() =>
                {
                    result = cmd.ExecuteNonQuery();
                }, true);
            }

            return result;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="sql">Query to be executed on the database</param>
        /// <returns>The Long of the row/id</returns>
        internal long ExecuteScalar(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                throw new ArgumentNullException("SQL statement is null or empty");
            }

            var cmd = SQLiteCommandPool.Get(sql);
            cmd.Connection = CurrentConnection();
            long result = -1;
            try
            {
                result = ExecuteScalar(cmd);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }

            return result;
        }

        /// <summary>
        /// Executes the query on the database.
        /// </summary>
        /// <param name="cmd">Query to be executed on the database</param>
        /// <returns>The Long of the row/id</returns>
        public long ExecuteScalar(SQLiteCommand cmd)
        {
            if (cmd == null)
            {
                throw new ArgumentNullException("Invalid Command");
            }

            cmd.Connection = CurrentConnection();
            object result = null;
            if (!ExecuteWithCorruptionDetection(() =>
            {
                result = cmd.ExecuteScalar();
            }, false))
            {
                cmd.Connection = CurrentConnection();
                ExecuteWithCorruptionDetection(() =>
                {
                    result = cmd.ExecuteScalar();
                }, true);
            }

            if (result != null && result != DBNull.Value)
            {
                return Convert.ToInt64(result);
            }

            return -1;
        }

        /// <summary>
        /// Gets the last inserted row in the database.
        /// </summary>
        /// <returns>ID of the row</returns>
        private int GetLastRowID()
        {
            var cmd = SQLiteCommandPool.Get("SELECT last_insert_rowid()");
            try
            {
                return (int)ExecuteScalar(cmd);
            }
            finally
            {
                SQLiteCommandPool.Free(cmd);
            }
        }

        /// <summary>
        /// Releases unmanaged resources used by the instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Deletes a database file.
        /// </summary>
        /// <param name="fullPath">Full path of the database file.</param>
        /// <param name="blockingLock">Object to lock on if supplied.</param>
        /// <returns>True on success.</returns>
        protected static bool Delete(string fullPath, object blockingLock)
        {
            return Delete(fullPath, blockingLock, null);
        }

        /// <summary>
        /// Deletes a database file.
        /// </summary>
        /// <param name="fullPath">Full path of the database file.</param>
        /// <param name="blockingLock">Object to lock on if supplied.</param>
        /// <param name="canceller">Operation canceller instance</param>
        /// <returns>True on success.</returns>
        protected static bool Delete(string fullPath, object blockingLock, OperationCanceller canceller)
        {
            bool deleted = false;
            Exception lastException = null;
            if (blockingLock != null)
            {
                Monitor.Enter(blockingLock);
            }

            LANVADEXLogger.Debug(LogKey.BaseDatabase, "Deleting database " + fullPath + ". Stack : " + Environment.StackTrace);
            try
            {
                SQLiteConnection.ClearAllPools();
                Thread.Sleep(1000);
                System.GC.Collect();

                // Database is locked 
                ushort numTries = 0;
                do
                {
                    if ((canceller != null && canceller.IsCancellationPending) || !File.Exists(fullPath))
                    {
                        break;
                    }

                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch (Exception e)
                    {
                        if (lastException == null)
                        {
                            lastException = e;
                        }

                        Thread.Sleep(100);
                    }

                    if (!File.Exists(fullPath))
                    {
                        deleted = true;
                        break;
                    }
                }
                while (++numTries < 100);
            }
            finally
            {
                if (blockingLock != null)
                {
                    Monitor.Exit(blockingLock);
                }
            }

            if (File.Exists(fullPath))
            {
                LANVADEXLogger.Error(LogKey.BaseDatabase_DatabaseFileCannotBeDeleted, string.Format("Unable to delete database {0}", fullPath), lastException);
            }

            return deleted;
        }

        /// <summary>
        /// Creates the database and necessary tables within it.  NOTE:  If the table already exists it will be
        /// left alone, but ensure the tables in the database have not be altered.
        /// </summary>
        private void CreateDatabase()
        {
            if (string.IsNullOrEmpty(ConnectString))
            {
                throw new InvalidConnectStringException(ConnectString);
            }

            using (SQLiteConnection conn = new SQLiteConnection(ConnectString))
            {
                conn.Open();
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    this.AddTables(conn);
                    this.AddIndexesAndViews(conn);
                    tx.Commit();
                }
            }
        }

        private void AddTables(SQLiteConnection conn)
        {
            foreach (string table in CreateDatabaseTablesText)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = table;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Creates the indices and views defined in the schema.
        /// </summary>
        /// <param name="conn">Open connection to the database.</param>
        private void AddIndexesAndViews(SQLiteConnection conn)
        {
            foreach (string index in CreateDatabaseIndicesText)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = index;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Verifies and sets required access permissions on the database.
        /// </summary>
        /// <param name="dbFileInfo">FileInfo object pointing to the database.</param>
        private void VerifyAccessPermissions(FileInfo dbFileInfo)
        {
            LANVADEXLogger.Debug(_logKey, "Checking access permissions on " + dbFileInfo.FullName);
            try
            {
                var identifier = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                FileSecurity fSecurity = IONet.File.GetAccessControl(dbFileInfo.FullName);
                AuthorizationRuleCollection rules = fSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach (FileSystemAccessRule rule in rules)
                {
                    if (identifier.CompareTo(rule.IdentityReference as SecurityIdentifier) == 0)
                    {
                        if ((rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify)
                        {
                            LANVADEXLogger.Debug(_logKey, "Required access permission already set on " + dbFileInfo.FullName);
                            return;
                        }
                    }
                }

                LANVADEXLogger.Debug(_logKey, "Setting access permissions on " + dbFileInfo.FullName);
                fSecurity.AddAccessRule(new FileSystemAccessRule(identifier, FileSystemRights.Modify, AccessControlType.Allow));
                IONet.File.SetAccessControl(dbFileInfo.FullName, fSecurity);
                string journalFile = dbFileInfo.FullName + "-journal";
                if (File.Exists(journalFile))
                {
                    fSecurity = IONet.File.GetAccessControl(journalFile);
                    fSecurity.AddAccessRule(new FileSystemAccessRule(identifier, FileSystemRights.Modify, AccessControlType.Allow));
                    IONet.File.SetAccessControl(journalFile, fSecurity);
                }
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(_logKey, "Error setting access permissions on " + dbFileInfo.FullName, e);
            }
        }

        /// <summary>
        /// Begins a transaction.
        /// </summary>
        public void BeginTransaction()
        {
            try
            {
                if (CurrentTransaction != null)
                {
                    throw new DatabaseTransactionAlreadyEstablishedException();
                }

                CurrentTransaction = CurrentConnection().BeginTransaction();
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.BaseDatabase, "Unable to create transaction", e);
                IsTransacted = false;
                CurrentTransaction = null;
                throw e;
            }
        }

        /// <summary>
        /// Commits the active transaction.
        /// </summary>
        /// <returns>True on success.</returns>
        /// <exception cref="DatabaseTransactionNotEstablishedException">Thrown if a transaction is not currently established.</exception>
        public bool EndTransaction()
        {
            if (CurrentTransaction == null)
            {
                throw new DatabaseTransactionNotEstablishedException();
            }

            try
            {
                CurrentTransaction.Commit();
                return true;
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.BaseDatabase, "Error committing transaction: " + GetMethod(), e, true);
                return false;
            }
            finally
            {
                CurrentTransaction.Dispose();
                CurrentTransaction = null;
            }
        }

        /// <summary>
        /// Opens a connection.
        /// </summary>
        protected virtual void CreateConnection()
        {
            if (_CurrentConnection != null)
            {
                throw new DatabaseConnectionAlreadyEstablishedException();
            }

            _CurrentConnection = new SQLiteConnection(ConnectString);
            if (EngineState.Instance.RestoreCancel || (_canceller != null && _canceller.IsCancellationPending))
            {
                _CurrentConnection = null;
                throw new CancelException();
            }

            int numTries = 0;
            bool done = false;

            do
            {
                try
                {
                    _CurrentConnection.Open();
                    done = false;
                }
                catch (SQLiteException e)
                {
                    // A database file another connection is writing comes back as Busy ("database is locked").
                    if (e.ResultCode == SQLiteErrorCode.ReadOnly || e.ResultCode == SQLiteErrorCode.Locked || e.ResultCode == SQLiteErrorCode.Busy)
                    {
                        if (++numTries < 5)
                        {
                            EngineState.WorkWait(1000 * 2 + 100, this._canceller);
                            done = true;
                        }
                        else
                        {
                            LANVADEXLogger.Error(LogKey.BaseDatabase, "Error opening connection to db after 5 tries", e);
                            done = false;
                            throw e;
                        }
                    }
                    else
                    {
                        throw e;
                    }
                }
            }
            while (done);
        }

        /// <summary>
        /// Closes the active connection.
        /// </summary>
        /// <exception cref="DatabaseConnectionNotEstablishedException">Thrown when no connection exists.</exception>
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
            catch
            {
                throw;
            }
            finally
            {
                _CurrentConnection.Dispose();
                _CurrentConnection = null;
            }
        }

        /// <summary>
        /// Determines whether the database file exists.
        /// </summary>
        /// <returns>True if the file exists.</returns>
        public bool DatabaseExists()
        {
            DatabaseFileInfo.Refresh();
            return DatabaseFileInfo.Exists;
        }

        /// <summary>
        /// Disposes the instance. If the transaction was created in this class it is closed.
        /// </summary>
        /// <param name="dispose">Indicates whether dispose is true.</param>
        /// <exception cref="System.Data.SQLite.SQLiteException">Thrown if an error is encountered closing the transaction.</exception>
        private void Dispose(bool dispose)
        {
            if (this._isDisposed)
            {
                return;
            }

            bool commitSuccess = true;
            try
            {
                if (dispose)
                {
                    if (IsTransacted)
                    {
                        commitSuccess = EndTransaction();
                    }

                    CloseConnection();
                }
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.BaseDatabase, "Unable to close database connection", e);
            }
            finally
            {
                FileInfoPool.Free(DatabaseFileInfo);
                if (SyncRoot != null)
                {
                    Monitor.Exit(SyncRoot);
                }

                this._isDisposed = true;
            }

            double seconds = _openWait.TotalSeconds;
            if (seconds > SlowIntervalSeconds)
            {
                LANVADEXLogger.Warn(LogKey.BaseDatabase_DbConnectionSlow, string.Format("Open database is slow - {0} seconds {1} ", seconds, GetMethod()));
            }

            TimeSpan execution = DateTime.Now.Subtract(_startExecution);
            seconds = execution.TotalSeconds;
            if (seconds > SlowIntervalSeconds)
            {
                LANVADEXLogger.Warn(LogKey.BaseDatabase_DbConnectionSlow, string.Format("Slow query - {0} seconds {1} ", seconds, GetMethod()));
            }

            if (!commitSuccess)
            {
                throw new SQLiteException("Error commiting transaction!");
            }
        }

        /// <summary>
        /// Gets the current method that is executing.
        /// </summary>
        /// <returns>String represented the stack of the current method</returns>
        private string GetMethod()
        {
            string stack = "";
            StackTrace trace = new StackTrace();
            foreach (StackFrame frame in trace.GetFrames())
            {
                MethodBase method = frame.GetMethod();
                if (!method.Name.Equals("GetSlowMethod") && !method.Name.Equals("Dispose"))
                {
                    stack += string.Format("{0}::{1}    ", method.ReflectedType != null ? method.ReflectedType.Name : string.Empty, method.Name);
                }
            }

            return stack;
        }

        /// <summary>
        /// Executes a query and checks for any corruption in the database
        /// </summary>
        /// <param name="actionToExecute">Action to execute</param>
        /// <param name="isRetry">Flag indicating whether this is a retry of the operation after corruption attempt</param>
        /// <returns>True - if operation executed successfully, else false</returns>
        private bool ExecuteWithCorruptionDetection(Action actionToExecute, bool isRetry)
        {
            try
            {
                actionToExecute();
                return true;
            }
            catch (SQLiteException e)
            {
                if (e.ResultCode == SQLiteErrorCode.CantOpen)
                {
                    if (isRetry)
                    {
                        ServiceOperations.StopBackupService();
                        throw;
                    }

                    return false;
                }

                if (SQLiteErrorCodeInterpreter.IsBadDatabase(e.ResultCode))
                {
                    if (IsDatabaseRecoverable)
                    {
                        throw new CorruptClientDatabaseException(GetType());
                    }

                    ResetDatabase();
                    return false;
                }

                throw e;
            }
        }

        protected abstract void ResetDatabase();
    }
}
