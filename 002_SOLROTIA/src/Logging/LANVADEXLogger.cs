namespace SOLROTIA.Logging
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;

    using Target;

    using global::NLog;
    using global::NLog.Config;
    using global::NLog.Layouts;
    using global::NLog.Targets;

    /// <summary>
    /// Static wrapper around one NLog logger. Initialize must run once before any logging call.
    /// Most methods swallow every exception, since ConfigureLogging sets LogManager.ThrowExceptions
    /// to true.
    /// </summary>
    public static class LANVADEXLogger
    {
        /// <summary>
        /// The key of the client application's entries.
        /// </summary>
        public const LogKey APP_LOG_KEY = LogKey.GenericClientApp;

        /// <summary>
        /// The key of entries that have no category of their own.
        /// </summary>
        public const LogKey DefaultCategoryID = LogKey.COMMON;

        /// <summary>
        /// 3 is Info in the list on the logging methods. It is also the fallback when the server
        /// cannot be reached.
        /// </summary>
        private static int _logLevel = 3;

        /// <summary>
        /// Set by AddP2PLogging and cleared by StopP2PLogging. LogMethod forwards entries only
        /// while it is non-null.
        /// </summary>
        private static logCallback callback = null;

        /// <summary>
        /// Kept so StopP2PLogging can remove the same rule instance it added.
        /// </summary>
        private static LoggingRule p2pRule = null;

        /// <summary>
        /// Gets the log level assigned to the specific machine outside of the typical settings configuration.
        /// </summary>
        public static int LogLevelToReport
        {
            // Changed only by GetLogLevelToReport. Debug reads it to decide whether debug entries
            // reach the file.
            get { return _logLevel; }
        }

        private static string _logPath { get; set; }

        private static string _logName { get; set; }

        private static string _fullPath
        {
            get
            {
                // For logPath C:\Logs and logName Service this gives C:\Logs\, then the current
                // date as yyyy-MM-dd, then .Service.log. ConfigureLogging reads it once, so the
                // date in the name is the date of initialization.
                return string.Format(CultureInfo.InvariantCulture, "{0}\\{1}.{2}.log", _logPath, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), _logName);
            }
        }

        private static Logger _theLogger { get; set; }

        /// <summary>
        /// The Initialize method should be called before any external act takes place.
        /// Configuration needs to be set to allow the LogManager to work.
        /// </summary>
        public static void Initialize(string logName, string logPath)
        {
            // Any one of the three being set counts as already initialized.
            if (_logName != null || _theLogger != null || _logPath != null)
            {
                throw new InvalidOperationException("Only call Initialize once.");
            }

            _logName = logName;
            _logPath = logPath;
            // _logName and _logPath must be assigned first, because ConfigureLogging builds the
            // file name from them.
            ConfigureLogging();

            // The logger is fetched after LogManager.Configuration is set, so it uses the targets
            // and rules just built.
            _theLogger = LogManager.GetLogger(string.Format(CultureInfo.InvariantCulture, "TormeTec"));
        }

        /// <summary>
        /// Gets the lowest priority log level for this user.  All higher priority logging will 
        /// with this log level will send to logs also.
        /// </summary>
        /// <param name="machineStorageName"></param>
        /// <param name="password"></param>
        public static void GetLogLevelToReport(Guid machineStorageName, string password)
        {
            ClientLogsService.ClientLogsClient client = null;
            try
            {
                // There is no using block here. The client is closed or aborted by hand in the
                // finally below, depending on its state.
                client = new ClientLogsService.ClientLogsClient(new ClientLogsBinding(), new EndpointAddress(UploadLogs.GetAddress()));
                // The machine's Guid, in its default hyphenated form, serves as the user name.
                client.ClientCredentials.UserName.UserName = machineStorageName.ToString();
                client.ClientCredentials.UserName.Password = password;
                _logLevel = client.GetLogLevel();
            }
            catch (CommunicationException)
            {
                // Only CommunicationException falls back to 3. A TimeoutException or any other
                // error is not caught here and reaches the caller.
                _logLevel = 3;
            }
            finally
            {
                if (client != null)
                {
                    try
                    {
                        // Close on a faulted channel throws, so a faulted client is aborted
                        // instead. If Close itself fails, the catch aborts as well.
                        if (client.State != CommunicationState.Faulted)
                        {
                            client.Close();
                        }
                        else
                        {
                            client.Abort();
                        }
                    }
                    catch 
                    {
                        client.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// To only be used in the case of uploaded logs in the Lanvadex Core. 
        /// This method will only log with a level of Info
        /// </summary>
        /// <param name="extraData"></param>
        public static void QuickLog(string extraData)
        {
            try
            {
                CheckInitialization();
                // This always uses LogKey.Backup at Info level, so the entry passes the file rule.
                _theLogger.Info(CultureInfo.InvariantCulture, new LogEntry(LogKey.Backup, extraData));
            }
            catch
            {

            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        public static void Debug(LogKey logKey, string extraData)
        {
            try
            {
                CheckInitialization();
                // With a level of 1 (Trace) or lower, debug entries are written at Info so they
                // pass the file rule, whose minimum is Info. At 2 and above they go out as Debug
                // and miss the file.
                if (_logLevel < 2)
                {
                    _theLogger.Info(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData));
                }
                else
                {
                    _theLogger.Debug(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData));
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        public static void Trace(LogKey logKey, string extraData)
        {
            // There is no try here, so any failure reaches the caller, including the
            // InvalidOperationException from CheckInitialization. Trace entries never reach the
            // file, whose rule starts at Info.
            CheckInitialization();
            _theLogger.Trace(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData));
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        public static void Info(LogKey logKey, string extraData)
        {
            try
            {
                CheckInitialization();
                _theLogger.Info(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData));
            }
            catch
            {

            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        public static void Warn(LogKey logKey, string extraData)
        {
            try
            {
                CheckInitialization();
                _theLogger.Warn(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData));
            }
            catch
            {

            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        /// <param name="ex"></param>
        public static void Warn(LogKey logKey, string extraData, Exception ex)
        {
            try
            {
                CheckInitialization();
                // A null ex writes nothing. The checks compare exact types, so classes derived
                // from these exceptions are still logged.
                if (ex != null)
                {
                    Type exType = ex.GetType();
                    if (exType != typeof(ThreadInterruptedException) &&
                        ex.GetType() != typeof(ThreadAbortException) &&
                        exType != typeof(CancelException))
                    {
                        _theLogger.Warn(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData, ex));
                    }
                }
            }
            catch
            {
                _theLogger.Warn(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData));
            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        /// <param name="ex"></param>
        public static void Error(LogKey logKey, string extraData, Exception ex)
        {
            try
            {
                CheckInitialization();

                // This throw is caught by the catch below, so a null ex writes nothing and the
                // caller sees no error. The same holds for the other Error and Fatal overloads.
                if (ex == null)
                {
                    throw new ArgumentNullException("ex");
                }

                Type exType = ex.GetType();
                if (exType != typeof(ThreadInterruptedException) &&
                    ex.GetType() != typeof(ThreadAbortException) &&
                    exType != typeof(CancelException))
                {
                    _theLogger.Error(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData, ex));
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        /// <param name="ex"></param>
        /// <param name="includeStackTrace"></param>
        public static void Error(LogKey logKey, string extraData, Exception ex, bool includeStackTrace)
        {
            try
            {
                CheckInitialization();

                if (ex == null)
                {
                    throw new ArgumentNullException("ex");
                }

                Type exType = ex.GetType();
                if (exType != typeof(ThreadInterruptedException) &&
                    exType != typeof(ThreadAbortException) &&
                    exType != typeof(CancelException))
                {
                    _theLogger.Error(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData, ex, includeStackTrace));
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        /// <param name="ex"></param>
        public static void Fatal(LogKey logKey, string extraData, Exception ex)
        {
            try
            {
                CheckInitialization();

                if (ex == null)
                {
                    throw new ArgumentNullException("ex");
                }

                Type exType = ex.GetType();
                if (exType != typeof(ThreadInterruptedException) &&
                    ex.GetType() != typeof(ThreadAbortException) &&
                    exType != typeof(CancelException))
                {
                    _theLogger.Fatal(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData, ex));
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// All logs will be written to the log file at or below the Log Level.
        /// The Default Log Level can be assigned to a machine on the server.
        ///     Options
        ///     1.  Trace
        ///     2.  Debug
        ///     3.  Info
        ///     4.  Warn
        ///     5.  Error
        /// If the Log Level on the server cannot be reached locally, the Log Level on the local settings file will be used.
        /// </summary>
        /// <param name="logKey"></param>
        /// <param name="extraData"></param>
        /// <param name="ex"></param>
        /// <param name="includeStackTrace"></param>
        public static void Fatal(LogKey logKey, string extraData, Exception ex, bool includeStackTrace)
        {
            try
            {
                CheckInitialization();
                if (ex == null)
                {
                    throw new ArgumentNullException("ex");
                }

                Type exType = ex.GetType();
                if (exType != typeof(ThreadInterruptedException) &&
                    ex.GetType() != typeof(ThreadAbortException) &&
                    exType != typeof(CancelException))
                {
                    _theLogger.Fatal(CultureInfo.InvariantCulture, new LogEntry(logKey, extraData, ex, includeStackTrace));
                }
            }
            catch
            {
                
            }
        }
        

        private static void CheckInitialization()
        {
            if (_logName == null || _theLogger == null || _logPath == null)
            {
                throw new InvalidOperationException("You must call Initialize before calling this method");
            }
        }

        public static void DeleteAllLogs(string logDirectory)
        {
            // Windows file name matching ignores case, so *.Log also matches .log files. A missing
            // directory makes GetFiles throw, and that is not caught.
            DeleteFiles(logDirectory, "*.log");
            DeleteFiles(logDirectory, "*.Using");
        }

        public static void DeleteLogs(Collection<string> logs)
        {
            foreach (string logFile in logs)
            {
                try
                {
                    // Files that are missing, locked or read-only, or that have a bad path, are
                    // skipped, and the loop moves on to the next one. A null collection throws.
                    File.Delete(logFile);
                }
                catch (ArgumentException)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (NotSupportedException)
                {
                }
            }
        }

        static void DeleteFiles(string logDirectory, string searchPattern)
        {
            foreach (string logFile in Directory.GetFiles(logDirectory, searchPattern))
            {
                try
                {
                    File.Delete(logFile);
                }
                catch (ArgumentException)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (NotSupportedException)
                {
                }
            }
        }

        private static void ConfigureLogging()
        {
            // ${EventKey} and ${ExtraData} in the layouts below are not built into NLog. This
            // registers renderers from the assembly that defines LogKey, and it runs before any
            // layout string is assigned.
            ConfigurationItemFactory.Default.RegisterItemsFromAssembly(Assembly.GetAssembly(LogKey.Installation.GetType()));
            LoggingConfiguration config = new LoggingConfiguration();

            ColoredConsoleTarget consoleTarget = new ColoredConsoleTarget();
            config.AddTarget("console", consoleTarget);
            
            FileTarget file = new FileTarget();
            config.AddTarget("file", file);

            RemoteTarget target = new RemoteTarget();
            config.AddTarget("remote", target);
            
            consoleTarget.Layout = "${longdate} ${ExtraData} ${Exception} ${StackTrace} ${newline}";

            file.FileName = _fullPath;
            // The file is opened for each write and closed afterward, so other code such as
            // DeleteLogs can remove it between writes.
            file.KeepFileOpen = false;
            // 10485760 bytes is 10 × 1024 × 1024. With MaxArchiveFiles at 1, only one archived
            // file is kept beside the current one.
            file.ArchiveAboveSize = 10485760; // sets the archive on size = 10MB
            file.MaxArchiveFiles = 1;
            // Six tab-separated columns, with no header. LogInfo splits each line on tabs and
            // needs exactly six parts. It reads the date at 0, the event key at 2, extra data at
            // 3, the exception at 4 and the stack trace at 5, so this order must not change.
            CsvLayout fileLayout = new CsvLayout();
            fileLayout.Delimiter = CsvColumnDelimiterMode.Tab;
            fileLayout.WithHeader = false;
            fileLayout.Columns.Add(new CsvColumn("Long Date", "${LongDate}"));
            fileLayout.Columns.Add(new CsvColumn("Log Level", "${level}"));
            fileLayout.Columns.Add(new CsvColumn("Event Key", "${EventKey}"));
            fileLayout.Columns.Add(new CsvColumn("Extra Data", "${ExtraData}"));
            fileLayout.Columns.Add(new CsvColumn("Exception", "${Exception}"));
            fileLayout.Columns.Add(new CsvColumn("Stack Trace", "${StackTrace}"));
            file.Layout = fileLayout;

            target.Layout = "${longdate} ${ExtraData} ${Exception} ${StackTrace} ${newline}";

            // Console and remote take every level from Trace up. The file takes only Info and
            // above.
            LoggingRule consoleRule = new LoggingRule("*", LogLevel.Trace, consoleTarget);
            config.LoggingRules.Add(consoleRule);

            LoggingRule fileRule = new LoggingRule("*", LogLevel.Info, file);
            config.LoggingRules.Add(fileRule);

            LoggingRule targetRule = new LoggingRule("*", LogLevel.Trace, target);
            config.LoggingRules.Add(targetRule);

            LogManager.Configuration = config;
            // NLog errors now surface to callers instead of being swallowed inside NLog. This is
            // why the logging methods wrap each call in try/catch.
            LogManager.ThrowExceptions = true;
        }

        public delegate void logCallback(string date, string extraData, string exception, string stackTrace, string eventKey);

        public static void AddP2PLogging(logCallback cb)
        {
            // Before Initialize there is no configuration, so the call does nothing and leaves
            // callback unset.
            if (LogManager.Configuration == null) return;

            callback = cb;

            LoggingConfiguration config = LogManager.Configuration;

            MethodCallTarget target = new MethodCallTarget();
            // NLog finds LogMethod by reflection from these names. It must stay public and static,
            // keep its name and take five strings in the order of the parameters added below.
            target.ClassName = typeof(LANVADEXLogger).AssemblyQualifiedName;
            target.MethodName = "LogMethod";
            target.Parameters.Add(new MethodCallParameter("${LongDate}"));
            target.Parameters.Add(new MethodCallParameter("${ExtraData}"));
            target.Parameters.Add(new MethodCallParameter("${Exception}"));
            target.Parameters.Add(new MethodCallParameter("${StackTrace}"));
            target.Parameters.Add(new MethodCallParameter("${EventKey}"));
            config.AddTarget("p2plogging", target);

            p2pRule = new LoggingRule("*", LogLevel.Trace, target);
            config.LoggingRules.Add(p2pRule);
            // Assigning the configuration again makes NLog apply the added target and rule.
            LogManager.Configuration = config;
        }

        public static void StopP2PLogging()
        {
            if (LogManager.Configuration == null) return;

            LoggingConfiguration config = LogManager.Configuration;
            // Both the target and the rule are removed. Clearing callback makes LogMethod do
            // nothing for any entry still on its way.
            config.RemoveTarget("p2plogging");

            if (p2pRule != null) config.LoggingRules.Remove(p2pRule);
            callback = null;
            p2pRule = null;

            LogManager.Configuration = config;
        }

        public static void LogMethod(string date, string extraData, string exception, string stackTrace, string eventKey)
        {
            if (callback != null) callback(date, extraData, exception, stackTrace, eventKey);
        }
    }
}
