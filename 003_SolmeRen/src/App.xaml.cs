/*
 * Hosts the tray client's WPF process. Main allows one instance per user, then builds the App,
 * whose OnStartup creates the main window and queues an account-status check and the one-time
 * DoStartup on pool threads. DoStartup starts the update processor and the service, connection and
 * account monitors, posts a first-day welcome message, and opens a local service host that can
 * show the window or trigger a file rescan. It also arms a timer that restarts the app for a
 * silent update while the window is closed. Timer and pool callbacks reach the window only through
 * its dispatcher, and CleanShutdown stops the workers before ending the process.
 * BackupStatusFormatter turns backup counts into status text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Data.Linq;
using System.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Backup;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using SolmeRen.Workers;
using System.Windows.Threading;
using System.ServiceProcess;
using System.Windows.Controls;
using SOLROTIA.Restore;
using System.IO;
using SOLROTIA.Config;
using SolmeRen.Messaging;
using SOLROTIA.LocalServer;
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using SOLROTIA.Common.DataTypes;
using SOLROTIA.ControlServer;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.Common.Threading;
using System.ServiceModel;
using SOLROTIA.Messaging;
using SOLROTIA.IO;
using SOLROTIA.Shared;
using SOLROTIA.IncludeExclude;
using SolmeRen.Controls;

namespace SolmeRen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const string APP_NAME = "SolmeRen";  //this is assumed to be the .exe file name of the client
        /// <summary>
        /// Used both as the pause in Main before rechecking for a duplicate and as each worker's
        /// join timeout in CleanShutdown.
        /// </summary>
        private const int THREAD_ABOUT_WAIT = 5000;  //5 seconds
        /// <summary>
        /// Retry period used only while the machine is reported as not active.
        /// </summary>
        private const int RefreshAccountStatusInterval = 60 * 1000; //1 minute

        /// <summary>
        /// Its handler stops it first and restarts it when done, so the next interval counts from
        /// the end of each check.
        /// </summary>
        System.Timers.Timer UpdateCheckTimer = new System.Timers.Timer();
        System.Timers.Timer RefreshAccountStatusTimer = new System.Timers.Timer();

        string InstallFolder = SOLROTIA.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Fixed key that identifies the welcome message in the message broker, so DoStartup can
        /// find it again on later runs.
        /// </summary>
        readonly string welcomeMessageKey = "77876D22-AA79-4F1E-AD3B-C0B62719238E";

        ClientAppLocalServiceHost localServiceHost;
        /// <summary>
        /// Set once in StartControlCenter; dispatched lambdas reach the main window through it.
        /// </summary>
        static App application;
        ServiceMonitor serviceMonitor;
        ConnectionMonitor connectionMonitor;
        AccountStatusMonitor accountMonitor;
        RestoreEngine restoreEngine;
        MainWindow mainWindow;
        /// <summary>
        /// Starts at 0 and is switched to 1 atomically by the first DoStartup call, so the startup
        /// work is done by one caller.
        /// </summary>
        int startupStarted;

        #region Startup and Shutdown

        [STAThread()]
        public static void Main()
        {
            // Any exception escaping startup or the running app is logged rather than left
            // unhandled in Main.
            try
            {
                //This check protects against the odd case where the run key has been manually set while this program is actively running
                if (IsDuplicateProcessRunning())
                {
                    // Gives an instance that is already exiting time to end; if it is still there
                    // after the wait, this process returns without starting.
                    Thread.Sleep(THREAD_ABOUT_WAIT);
                }

                if (!IsDuplicateProcessRunning())
                {
                    StartControlCenter();
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.GenericClientApp, "Unhandled error in tray app: " + ex.ToString(), ex, true);
            }
        }

        /// <summary>
        /// This method does the logic of starting Client App.
        /// </summary>
        static void StartControlCenter()
        {
            try
            {
                LANVADEXLogger.Initialize("ClientApp", SOLROTIA.Logging.Paths.LogPath);
                LANVADEXLogger.Debug(LogKey.GenericClientApp, "Starting tray app instance.");
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.GenericClientApp, "Error starting client app: " + ex.Message, ex);
                // Without a working logger the App is never created and the process ends.
                return;
            }

            application = new App();
            // The app stays alive after the main window closes; only an explicit Shutdown, as in
            // CleanShutdown, ends it.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            application.Run();
        }

        public App()
        {
            // Registered before InitializeComponent so errors while loading App.xaml already reach
            // these handlers; Current is this instance, set by the base Application constructor.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Handle other exceptions for this Thread object's Dispatcher.
            Current.DispatcherUnhandledException
                    += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);

            InitializeComponent();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The window is created but not shown here unless /open is passed; otherwise it
            // appears later through ShowMainWindow.
            mainWindow = new MainWindow();
            application.MainWindow = mainWindow;

            // Both jobs run on pool threads, so the status check and startup proceed concurrently
            // while the UI thread starts its message loop.
            ThreadPoolWrapper.QueueWithCatch(this.VerifyAccountStatus);

            ThreadPoolWrapper.QueueWithCatch(this.DoStartup);

            // Errors while showing the window are ignored so startup carries on.
            try
            {
                foreach (string arg in e.Args)
                {
                    if (arg == "/open")
                    {
                        mainWindow.Show();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the cached account status; for any machine status ID other than 1 it shows the
        /// deactivated view and starts a one-minute recheck timer. A null status or ID 1 changes
        /// nothing. It is called once from OnStartup, so the Elapsed handler is attached once.
        /// </summary>
        void VerifyAccountStatus()
        {
            try
            {
                AccountStatus2 status = AccountStatusCache.CachedStatus;
                if (status != null && status.MachineStatusTypeID != 1)
                {
                    this.mainWindow.ShowDeactivatedMachine();

                    this.RefreshAccountStatusTimer.Elapsed += this.RefreshAccountStatusTimer_Elapsed;

                    this.RefreshAccountStatusTimer.Interval = RefreshAccountStatusInterval;
                    this.RefreshAccountStatusTimer.Start();
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.GenericClientApp, "Error verifying account status.", ex, true);
            }
        }

        /// <summary>
        /// Stops the timer so one check runs at a time, forces a fresh status, then either rearms
        /// for another minute or, once the ID is 1, runs DoStartup and navigates home.
        /// </summary>
        void RefreshAccountStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.RefreshAccountStatusTimer.Stop();

            AccountStatusCache.ForceStatusUpdate();

            AccountStatus2 status = AccountStatusCache.CachedStatus;
            if (status != null && status.MachineStatusTypeID != 1)
            {
                //restart timer to check again in 1 min
                RefreshAccountStatusTimer.Start();
            }
            else
            {
                // active again; startup already ran, so DoStartup returns at once
                DoStartup();

                // Navigation touches the window, so it is marshalled to the window's dispatcher
                // from this timer thread.
                mainWindow.Dispatcher.Invoke((ThreadStart)delegate
                {
                    mainWindow.NavigateToHome();
                });
            }
        }

        /// <summary>
        /// Starts the monitors, the welcome message, the local service host and the update timer.
        /// Only the first call does any work; later calls return at once so handlers and monitors
        /// are not duplicated.
        /// </summary>
        void DoStartup()
        {
            // Exchange returns the old value: the first caller sees 0 and proceeds, every later
            // caller sees 1 and returns.
            if (Interlocked.Exchange(ref startupStarted, 1) == 1)
            {
                return;
            }

            // The restore engine singleton is created on a pool thread, so its setup does not hold
            // up the monitors below.
            ThreadPoolWrapper.QueueWithCatch(delegate
            {
                #region Initialize Restore Engine Singleton and set status to Idle
                restoreEngine = RestoreEngine.Instance;
                #endregion
            });

            // Pausing or resuming backup from the window is forwarded to the service monitor.
            mainWindow.BackupPaused += new EventHandler<EventArgs>(OnBackupPaused);
            mainWindow.BackupResumed += new EventHandler<EventArgs>(OnBackupResumed);

            UpdateProcessor.Instance.RunAsync(); //gets running asynchronously

            serviceMonitor = new ServiceMonitor();
            serviceMonitor.RunAsync(); //gets thread running.  Since we're waiting for the thread to initialize it can delay the parent from starting if we don't run Async

            connectionMonitor = new ConnectionMonitor();
            connectionMonitor.RunAsync();

            accountMonitor = new AccountStatusMonitor();
            accountMonitor.Start();


            // Note: This is a bit of extra work, but definitely worth the extra effort to ensure the Welcome 
            // message only shows on the first day. It is possible the message is missing because of an issue 
            // on the server that cause message processing to stop, and we don't to display the Welcome message
            // in those cases.
            if (IsNewInstall())
            {
                // includeDeleted also finds a welcome message that was already dismissed, so the
                // message is added at most once per device.
                if (ClientMessageBroker.Instance.GetMessage( welcomeMessageKey, includeDeleted: true) == null)
                {
                    ClientMessageBroker.Instance.AddMessage(
                        welcomeMessageKey,
                        SOLROTIA.Messaging.MessageType.InformationShort,
                        SOLROTIA.Messaging.MessagePriority.Normal,
                        SOLROTIA.Messaging.MessageScope.Device,
                        "Welcome to TormeTec!");
                }
            }

            #region Start Local Service Host
            // A failure to open the host is only logged; the update timer below is still started.
            try
            {
                localServiceHost = new ClientAppLocalServiceHost();
                // ShowMainWindow marshals to the dispatcher, so the host may call it from any
                // thread.
                localServiceHost.ShowWindowHandler = new Action(this.ShowMainWindow);
                localServiceHost.BackupItemsChangedHandler = new EventHandler<BackupItemsChangedEventArgs>(OnBackupItemsChanged);
                localServiceHost.Open();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.GenericClientApp, "Error opening client app local service." + ex.ToString(), ex);
            }
            #endregion

            // Interval comes from the shared update timeouts; the handler rearms the timer after
            // each check.
            UpdateCheckTimer.Interval = UpdateServiceTimeouts.ClientAppQueryInterval.TotalMilliseconds;
            UpdateCheckTimer.Elapsed += new ElapsedEventHandler(UpdateCheckTimer_Elapsed);
            UpdateCheckTimer.Start();
        }

        private void ShowMainWindow()
        {
            // Invoke blocks the caller until the window is shown; display errors are logged, not
            // thrown back to the caller.
            mainWindow.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    mainWindow.Show();
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.GenericClientApp, "error in ShowMainWindow", ex);
                }
            }));
        }

        private void OnBackupItemsChanged(object sender, BackupItemsChangedEventArgs e)
        {
            // Starts an asynchronous rescan of just the paths named in the event.
            BackupFileScanner.Instance.ScanAsync(e.Paths);
        }        
        
        void OnBackupPaused(object sender, EventArgs e)
        {
            serviceMonitor.Pause();
        }

        void OnBackupResumed(object sender, EventArgs e)
        {
            serviceMonitor.Resume();
        }

        /// <summary>
        /// Stops the timer, reads the window's IsOpen on the UI thread, and shuts the app down for
        /// a silent update only when the window is closed and the update service reports an update;
        /// otherwise it rearms with the base interval.
        /// </summary>
        void UpdateCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            UpdateCheckTimer.Stop();

            // Defaults to open, so if no main window is set the update is put off rather than
            // forced.
            bool isWindowOpen = true;

            LANVADEXLogger.Debug(LogKey.GenericClientApp, "Checking for silent update.");

            try
            {
                // Query the main window for its open status, since this would throw a cross-thread exception if
                // it weren't done via the window's dispatcher.
                mainWindow.Dispatcher.Invoke((ThreadStart)delegate
                {
                    if (application.MainWindow != null)
                    {
                        isWindowOpen = ((MainWindow)application.MainWindow).IsOpen;
                    }
                });

                if (!isWindowOpen && UpdateServiceLocalServiceClient.IsUpdateAvailable())
                {
                    LANVADEXLogger.Info(LogKey.GenericClientApp, "Starting silent update.");
                    // CleanShutdown ends this process, so the timer is not restarted on this path.
                    CleanShutdown();
                }
                else
                {
                    LANVADEXLogger.Debug(LogKey.GenericClientApp, "Checking for update. Window open: " + isWindowOpen);
                    UpdateCheckTimer.Interval = UpdateServiceTimeouts.ClientAppQueryInterval.TotalMilliseconds;
                    UpdateCheckTimer.Start();
                }                
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.GenericClientApp, "Error Checking for silent update." + ex.ToString(), ex);
                // After a failure the interval grows by one query interval each time: with a base
                // of Q it becomes 2Q, then 3Q, until a successful check resets it to Q.
                UpdateCheckTimer.Interval += UpdateServiceTimeouts.ClientAppQueryInterval.TotalMilliseconds;
                UpdateCheckTimer.Start();
            }
        }

        /// <summary>
        /// Determine if the first run of the application was less than a day ago.
        /// </summary>
        /// <returns></returns>
        private bool IsNewInstall()
        {
            // A config created 23 hours ago gives 0.96 days and counts as new; at 25 hours it
            // gives 1.04 and does not.
            return DateTime.Now.Subtract(CurrentConfig.Instance.Created).TotalDays < 1;
        }


        /// <summary>
        /// Shut down all threads that are currently running and supporting the Client App
        /// then terminate all other running threads and close this app.
        /// </summary>
        public void CleanShutdown()
        {
            try
            {
                try
                {
                    // An active restore is paused before the workers are stopped.
                    if (RestoreEngine.Instance.CurrentState != RestoreEngine.State.Idle)
                    {
                        RestoreEngine.Instance.Pause();
                    }

                    // Each worker is asked to cancel, then given up to five seconds; an interrupt
                    // during the wait is swallowed so the remaining workers are still stopped.
                    UpdateProcessor.Instance.RequestCancel();
                    try
                    {
                        UpdateProcessor.Instance.InterruptJoinAbort(THREAD_ABOUT_WAIT);
                    }
                    catch (ThreadInterruptedException) { }

                    // If DoStartup has not run, these monitors are null; the resulting exception
                    // is logged by the outer catch and the finally block still ends the process.
                    serviceMonitor.RequestCancel();
                    try
                    {
                        serviceMonitor.InterruptJoinAbort(THREAD_ABOUT_WAIT);
                    }
                    catch (ThreadInterruptedException) { }

                    connectionMonitor.RequestCancel();
                    try
                    {
                        connectionMonitor.InterruptJoinAbort(THREAD_ABOUT_WAIT);
                    }
                    catch (ThreadInterruptedException) { }

                    // Main-window cleanup must run on its UI thread; its errors are logged so the
                    // exit still happens.
                    mainWindow.Dispatcher.Invoke(new ThreadStart(() =>
                    {
                        try
                        {
                            if (application.MainWindow != null)
                            {
                                ((MainWindow)application.MainWindow).CleanShutdown();
                            }
                        }
                        catch (Exception ex)
                        {
                            LANVADEXLogger.Error(LogKey.GenericClientApp, "Error shutting down main window: " + ex.Message, ex);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.GenericClientApp, "Error in CleanShutdown " + ex.Message, ex);
                }
            }
            finally
            {
                // Runs whether or not the steps above failed, dispatching Shutdown and
                // Environment.Exit to the UI thread.
                this.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    Application.Current.Shutdown();
                    Environment.Exit(0);
                }));
                // Ends the process if the dispatched call returns without the process having
                // exited.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }


        #endregion

        #region Error Handling

        /// <summary>
        /// Handle application-level exceptions (thrown in the application's Dispatcher thread context)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Current_DispatcherUnhandledException(object sender,
                  System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Marking it handled keeps the app running after an error on the UI thread.
                e.Handled = true;
                LANVADEXLogger.Error(LogKey.GenericClientApp, "DispatcherUnhandledException event. " + e.Exception.Message + ": " + e.Exception.StackTrace, e.Exception);
            }
            catch
            {
                // If logging fails, the error goes to the Windows event log, creating the source
                // on first use.
                try
                {
                    string EventLogName = "LANVADEX Tray App";
                    string ApplicationSource = "Application";
                    if (!EventLog.SourceExists(EventLogName))
                    {
                        EventLog.CreateEventSource(EventLogName, ApplicationSource);
                    }

                    EventLog.WriteEntry(EventLogName, "Unable to write to restore log: " + e.Exception.ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Handle exceptions thrown on any thread that is not running within the DispatcherSynchronizationContext,
        /// then shut the app down.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Logs and shows a message box; if either fails, or the exception object is not an
                // Exception, the entry goes to the Windows event log instead.
                try
                {
                    LANVADEXLogger.Error(LogKey.AppUnhandledExceptionError, "App UnhandledException event.", (Exception)e.ExceptionObject);
                    MessageBox.Show("The application has encountered an unexpected error and has to close.  If this continues to happen please contact TormeTec. Error: " + ((Exception)e.ExceptionObject).Message);
                }
                catch
                {
                    string EventLogName = "LANVADEX Tray App";
                    string ApplicationSource = "Application";

                    if (!EventLog.SourceExists(EventLogName))
                    {
                        EventLog.CreateEventSource(EventLogName, ApplicationSource);
                    }

                    EventLog.WriteEntry(EventLogName, "CurrentDomain_UnhandledException: " + e.ExceptionObject.ToString());
                }
            }
            finally
            {
                try
                {
                    // The finally block shuts the app down after any unhandled non-UI exception,
                    // whatever happened while reporting it.
                    CleanShutdown();
                }
                catch { }
            }
        }
        #endregion

        #region Verify app isn't already running

        /// <summary>
        /// Verify whether the app is already running on the machine with multiple users.
        /// </summary>
        /// <returns>True if the app is already running by Current User.</returns>
        public static bool IsDuplicateProcessRunning()
        {
            //Code - to check if the EXE process is running for the Current User. 
            var processes = Process.GetProcessesByName(APP_NAME);
            // Only processes with the same exe name count; the current process is skipped by Id,
            // and processes owned by other users are ignored, so each user can run one instance.
            foreach (var process in processes)
            {
                if (process.Id != Process.GetCurrentProcess().Id)
                {
                    string refProcessName = string.Empty;
                    SingleInstanceHelper.ExGetProcessInfoByPID(process.Id, out refProcessName);

                    if (SingleInstanceHelper.IsCurrentUserProcess(process.Id))
                    {
                        //Process is running for the Current User. 
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion


        private static void SafeLog(string message)
        {
            try
            {
                LANVADEXLogger.Debug(LogKey.GenericClientApp, message);
            }
            catch { }
        }

        /// <summary>
        /// Forwards a restore launch request to the main window's automated restore action.
        /// </summary>
        public void threadSupervisor_LaunchRestore(object sender, EventArgs e)
        {
            mainWindow.AutomateRestoreFilesClick();
        }
    }


    public class BackupStatusFormatter
    {
        public static String GetStatusByFileString(SimpleBackupStats status)
        {
            // When TotalFiles is 0 this ratio has no meaning, but it is never formatted; the
            // string stays "0".
            var protectedFilesPercentage = ((double)status.ProtectedFiles / (double)status.TotalFiles) * 100;

            var protectedFilesPercentageString = "0";
            if (status.TotalFiles > 0)
                protectedFilesPercentageString = protectedFilesPercentage.ToString("##0");

            // Rounding can show 100 early: 999 of 1,000 is 99.9, formatted as "100", and is shown
            // as 99 because a file is still unprotected.
            var ensurePctDoesNotShowHundredUnlessThereIsZeroFilesLeft = protectedFilesPercentageString == "100" && status.ProtectedFiles != status.TotalFiles;
            if (ensurePctDoesNotShowHundredUnlessThereIsZeroFilesLeft)
                protectedFilesPercentageString = "99";

            // Counts use thousands separators, e.g. "999 of 1,000 files protected (99%)".
            return
                status.ProtectedFiles.ToString("#,##0")
                + " of "
                + status.TotalFiles.ToString("#,##0")
                + " files protected (" + protectedFilesPercentageString + "%)";
        }

        public static String GetStatusByBytesString(SimpleBackupStats status)
        {
            // Each value picks its own unit: above 1000 MB it is shown in GB, so 1,500,000,000
            // bytes reads 1.5 GB, and one side may read MB while the other reads GB.
            var divisorTotal = 1000000;
            var SizeDescTotal = "MB";
            if ((status.TotalBytes / 1000000) > 1000)
            {
                divisorTotal = 1000000000;
                SizeDescTotal = "GB";
            }

            var divisorProtected = 1000000;
            var SizeDescProtected = "MB";
            if ((status.ProtectedBytes / 1000000) > 1000)
            {
                divisorProtected = 1000000000;
                SizeDescProtected = "GB";
            }

            var BytesProtected = ((double)status.ProtectedBytes / (double)divisorProtected).ToString("#,##0.#");
            var BytesTotal = ((double)status.TotalBytes / (double)divisorTotal).ToString("#,##0.#");
            // A tiny nonzero total, e.g. 40,000 bytes, formats as "0" MB and is shown as 0.1
            // instead.
            if (BytesTotal == "0" && status.TotalBytes > 0)
            {
                BytesTotal = "0.1";
            }

            // Example: 1,498,000,000 of 1,500,000,000 bytes both format as "1.5" GB, so the
            // protected side is shown as 1.4.
            if (BytesProtected == BytesTotal && status.ProtectedBytes != status.TotalBytes)
            {
                // this will remove the last digit, so the user doesn't think 99.9% of GBs are done, when there is still .1 GB left
                // but also don't allow it to go into the negatives... as that looks stupid
                BytesProtected = (status.ProtectedBytes != 0) ? ((double.Parse(BytesProtected)) - 0.1).ToString() : "0";
            }

            // With a zero total this ratio is never formatted; the string stays "0" below.
            var protectedPercentage = ((double)status.ProtectedBytes / (double)status.TotalBytes) * 100;

            var protectedPercentageString = "0";
            if (status.TotalBytes > 0)
                protectedPercentageString = protectedPercentage.ToString("##0");

            var ensurePctDoesNotShowHundredUnlessThereIsZeroBytesLeft = protectedPercentageString == "100" && status.ProtectedBytes != status.TotalBytes;
            if (ensurePctDoesNotShowHundredUnlessThereIsZeroBytesLeft)
                protectedPercentageString = "99";

            // Together with the clamp above, this keeps the percentage off 0 and 100 while work
            // remains: 1,000 of 1,000,000,000 bytes is 0.0001%, formatted as "0", and is shown as
            // 1%.
            var ensurePctDoesNotShowZeroUnlessThereIsZeroBytes = protectedPercentageString == "0" && status.ProtectedBytes > 0;
            if (ensurePctDoesNotShowZeroUnlessThereIsZeroBytes)
                protectedPercentageString = "1";

            // Likewise, any nonzero protected amount too small to format shows as 0.1.
            if (BytesProtected.Equals("0") && status.ProtectedBytes > 0)
            {
                BytesProtected = "0.1";
            }

            return
                BytesProtected
                + " " + SizeDescProtected
                + " of "
                + BytesTotal
                + " "
                + SizeDescTotal
                + " protected (" + protectedPercentageString + "%)";
        }

        public static String GetUnprotectableFileDetails(SimpleBackupStats status)
        {
            // Zero gives an empty string, one a singular sentence, and larger counts a
            // thousands-separated number.
            if (status.UnprotectableFiles == 0)
                return "";

            if (status.UnprotectableFiles == 1)
                return "There is 1 file that cannot be backed up.";

            return String.Format("There are {0} files that cannot be backed up", status.UnprotectableFiles.ToString("#,##0"));
        }
    }

    /// <summary>
    /// Event arguments carrying one read-only value of type T, set in the constructor.
    /// </summary>
    public class ClientAppEventArgs<T> : EventArgs
    {
        private T _value;

        public ClientAppEventArgs(T value)
        {
            _value = value;
        }

        public T Value
        {
            get
            {
                return _value;
            }
        }
    }
}
