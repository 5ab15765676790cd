/*
 * Main tray window of the backup client. It owns the tray icon and its context menu, holds one
 * backup view model and one restore view model, and swaps a fresh home, backup, restore or help
 * panel into a content area on each navigation. Broker messages and promotions refresh the home
 * panel's message list. Every promotion, and every high-priority message, also shows a tray
 * balloon whose first action is kept on the icon's Tag and invoked when the balloon is clicked.
 * Pause and resume requests go to the backup model through SetPauseState, and the window answers
 * the model's PauseInvoked, PauseCompleteInvoked and ResumeInvoked events by pausing or resuming
 * the service, timing the pause and switching the tray menu item. Closing only hides the window,
 * so the instance lives on alongside the tray icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Collections;
using System.Timers;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Threading;
using System.ComponentModel;

using SOLROTIA.Common.Threading;
using SOLROTIA.Common.Services;
using SOLROTIA.Logging;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Drawing;
using SolmeRen.Controls;
using SOLROTIA.IO;
using SolmeRen.Menus;
using SOLROTIA.Messaging;
using SolmeRen.Messaging;
using SolmeRen.Messaging.Actions;
using SOLROTIA.Backup;
using SolmeRen.BackupSelector;
using SOLROTIA.Common;
using SOLROTIA.Common.DataTypes;
using SOLROTIA.Restore;
using SolmeRen.Panels;
using SolmeRen.ViewModels;
using SolmeRen.Properties;
using System.Windows.Threading;

namespace SolmeRen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Constants
        /// <summary>
        /// Refresh period of messageRefreshTimer in milliseconds; 60000 ms means the message list
        /// is reloaded once a minute.
        /// </summary>
        private const int MESSAGE_INTERVAL = 60000;
        private const string RESTOREAPP_FILENAME = "TormeTecRestore.exe";
        private static string generalMessageKey;
        #endregion

        #region Events
        /// <summary>
        /// Raised by backupModel_PauseInvoked after the service has been paused and the model
        /// marked Paused.
        /// </summary>
        public event EventHandler<EventArgs> BackupPaused;
        /// <summary>
        /// Raised at the end of ResumeBackup, after the pause timer is stopped and the service
        /// resumed.
        /// </summary>
        public event EventHandler<EventArgs> BackupResumed;
        #endregion

        #region Private Members
        /// <summary>
        /// Every constructor call overwrites this, so Instance returns the most recently built
        /// window and only builds one itself when none exists yet.
        /// </summary>
        private static MainWindow instance;
        /// <summary>
        /// Set true by OpenWindow and false by Window_Closing; the other paths that show the window
        /// leave it unchanged.
        /// </summary>
        internal bool IsOpen;
        private RestoreViewModel restoreViewModel;
        /// <summary>
        /// Shared by the tray pause item, the backup panel and IsPaused, so all of them see one
        /// pause state.
        /// </summary>
        private BackupViewModel backupModel;
        /// <summary>
        /// Last home panel built by NavigateToHome; it stays referenced after navigating elsewhere,
        /// and RefreshMessages skips it only while it is null.
        /// </summary>
        private HomePanel homePanel;

        /// <summary>
        /// Besides showing balloons, its Tag carries the action of the most recent balloon, which
        /// OnMessageBalloonClicked reads back.
        /// </summary>
        private NotifyIcon trayIcon;
        private TrayMenuHeader menuHeader;
        private ToolStripMenuItem restoreMenuItem;
        private PauseMenuItem pauseMenuItem;
        /// <summary>
        /// Time the service was last paused; ResumeBackup subtracts it from the current time to log
        /// how long the pause lasted.
        /// </summary>
        private DateTime backupPauseStart;
        /// <summary>
        /// Measures one pause; its Interval is set from the requested duration on each pause.
        /// AutoReset keeps its default of true, so it would tick again after each interval until
        /// ResumeBackup stops it.
        /// </summary>
        private System.Timers.Timer pauseBackupTimer = new System.Timers.Timer();
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so each tick calls
        /// RefreshMessages off the UI thread.
        /// </summary>
        private System.Timers.Timer messageRefreshTimer = new System.Timers.Timer();
        #endregion

        #region Contructors
        /// <summary>
        /// Stores the all-zero GUID in string form once per process, before any window is built.
        /// </summary>
        static MainWindow()
        {
            generalMessageKey = Guid.Empty.ToString();
        }

        public MainWindow()
        {
            // Assigned before anything else, so code reached during construction through Instance
            // gets this window rather than building a second one.
            instance = this;
            restoreViewModel = new RestoreViewModel();
            restoreViewModel.StartPendingRestore();

            InitializeComponent();

            ClientMessageBroker.Instance.MessageAdded += new MessageEventHandler(OnMessageAdded);
            ClientMessageBroker.Instance.MessageRemoved += new MessageEventHandler(OnMessageRemoved);
            ClientMessageBroker.Instance.PromotionAdded += new PromotionEventHandler(OnPromotionAdded);
            ClientMessageBroker.Instance.PromotionRemoved += new PromotionEventHandler(OnPromotionRemoved);

            // PowerModeChanged is a static event; because the handler is a static method, the
            // subscription holds no reference to this window.
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            trayIcon = new NotifyIcon();
            trayIcon.Icon = Properties.Resources.LANVADEX48;
            trayIcon.Text = "TormeTec";
            trayIcon.Visible = true;
            // Only a left-button release opens the window; a right click is left to NotifyIcon,
            // which shows the ContextMenuStrip set in BuildMenu.
            trayIcon.MouseUp += new MouseEventHandler(this.trayIcon_MouseUp);
            // The icon has one balloon handler for all balloons; which action runs is decided by
            // the Tag set when the balloon was shown.
            trayIcon.BalloonTipClicked += new EventHandler(OnMessageBalloonClicked);

            backupModel = new BackupViewModel();
            backupModel.PauseInvoked += new EventHandler<PauseBackupEventArgs>(this.backupModel_PauseInvoked);
            backupModel.PauseCompleteInvoked += new EventHandler<EventArgs>(this.backupModel_PauseCompleteInvoked);
            backupModel.ResumeInvoked += new EventHandler<EventArgs>(this.backupModel_ResumeInvoked);
            // The first status refresh runs on a pool thread, so the constructor does not wait for
            // it.
            ThreadPoolWrapper.QueueWithCatch(backupModel.RefreshStatus);

            pauseBackupTimer = new System.Timers.Timer();
            // Only the handler is wired here; backupModel_PauseInvoked sets Interval and starts
            // the timer on each pause.
            pauseBackupTimer.Elapsed += new ElapsedEventHandler(OnPauseBackupElapsed);

            messageRefreshTimer = new System.Timers.Timer();
            messageRefreshTimer.Interval = MESSAGE_INTERVAL;
            messageRefreshTimer.Elapsed += (e, x) => { RefreshMessages(); };
            messageRefreshTimer.Start();

            // The user is starting the control center so we are clearing the choose machine message
            ClientMessageBroker.Instance.RemoveMessage("E45FA40D-4EE8-4020-986D-29B95C006699");
            // Populate the rest of the messages
            RefreshMessages();

            // Runs last because it assigns the menu to trayIcon, which must already exist.
            BuildMenu();
        }

        /// <summary>
        /// On wake from sleep, reads the backup status. If files remain unprotected (for example
        /// TotalFiles 1000 and ProtectedFiles 950), it calls WorkWaitMinutes(3) and re-posts the
        /// high-priority sleep-mode message under the same key. Any existing message with that key
        /// is removed first, so each qualifying wake posts it again. With 1000 of 1000 protected,
        /// nothing happens.
        /// </summary>
        public static void SystemEvents_PowerModeChanged(Object sender, Microsoft.Win32.PowerModeChangedEventArgs args)
        {
            if (args.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                SimpleBackupStats backupStatus = DatabaseProxy.GetStatus();
                if (backupStatus.TotalFiles > backupStatus.ProtectedFiles)
                {
                    EngineState.WorkWaitMinutes(3);
                    LANVADEXLogger.Info(LogKey.StartupMessage, "Waking up from sleep and not backed up complete show sleep message");
                    if (ClientMessageBroker.Instance.GetMessage("SleepModeEnabledKey") != null)
                    {
                        ClientMessageBroker.Instance.RemoveMessage("SleepModeEnabledKey");
                    }
                    ClientMessageBroker.Instance.AddMessage("SleepModeEnabledKey", MessageType.SleepMode, MessagePriority.High, MessageScope.User, "Backup Alert: Sleep Mode is slowing down your backup.");
                }
            }
        }

        /// <summary>
        /// The model reports that a resume was requested, whether from the menu or from the pause
        /// timer, and the service is resumed here.
        /// </summary>
        private void backupModel_ResumeInvoked(object sender, EventArgs e)
        {
            ResumeBackup();
        }

        /// <summary>
        /// Lazy accessor: returns the stored window, or builds one when none has been constructed
        /// yet.
        /// </summary>
        public static MainWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainWindow();
                }
                return instance;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Only the Paused state counts; while the model is still IsPausing this returns false.
        /// </summary>
        public bool IsPaused
        {
            get { return backupModel.PauseState == BackupViewModel.PauseStates.Paused; }
        }

        /// <summary>
        /// Hiding the icon removes it from the notification area before the process ends.
        /// </summary>
        public void CleanShutdown()
        {
            trayIcon.Visible = false;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the tray menu in order: status header, Control Center, Select Files, pause/resume
        /// item, restore item and My Account, with separators between groups. The restore item gets
        /// no text here because menu_Opening sets it on every opening. Both the pause item and the
        /// restore item are kept in fields so menu_Opening can change them.
        /// </summary>
        private void BuildMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu = new ContextMenuStrip();

            menuHeader = new TrayMenuHeader();

            ToolStripControlHost menuHeader_Host = new ToolStripControlHost(menuHeader);
            menuHeader_Host.AutoSize = false;
            menu.Items.Add(menuHeader_Host);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open Control Center...", null, new EventHandler(this.OnControlCenterClick));
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("Select Files for Backup...", null, new EventHandler(this.OnSelectFilesClick));

            pauseMenuItem = new PauseMenuItem();
            pauseMenuItem.PauseClicked += new EventHandler<PauseBackupEventArgs>(OnPauseBackupClicked);
            pauseMenuItem.ResumeClicked += new EventHandler<EventArgs>(OnResumeBackupClicked);
            menu.Items.Add(pauseMenuItem);

            restoreMenuItem = new ToolStripMenuItem();
            restoreMenuItem.Click += new EventHandler(this.OnRestoreFilesClick);
            menu.Items.Add(restoreMenuItem);

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Go to My Account...", null, new EventHandler(this.OnMyAccountClick));


            menu.Opening += new CancelEventHandler(this.menu_Opening);
            trayIcon.ContextMenuStrip = menu;
        }

        private void OnExit(Object sender, EventArgs e)
        {
            // Casts the running WPF application to App and runs its CleanShutdown on a pool
            // thread, so this handler returns at once.
            ThreadPoolWrapper.QueueWithCatch(() => { ((App)System.Windows.Application.Current).CleanShutdown(); });
        }

        /// <summary>
        /// Only moves the model to IsPausing with the chosen duration in milliseconds; the service
        /// itself is paused in backupModel_PauseInvoked.
        /// </summary>
        private void OnPauseBackupClicked(object sender, PauseBackupEventArgs e)
        {
            backupModel.SetPauseState(BackupViewModel.PauseStates.IsPausing, e.DurationMS);
        }

        /// <summary>
        /// A manual resume uses the same path as the pause timer expiring: the model goes to
        /// NotPaused with no duration.
        /// </summary>
        private void OnResumeBackupClicked(object sender, EventArgs e)
        {
            backupModel.SetPauseState(BackupViewModel.PauseStates.NotPaused, 0);
        }

        /// <summary>
        /// Runs on a thread-pool thread when the requested pause length has passed.
        /// </summary>
        private void OnPauseBackupElapsed(object sender, ElapsedEventArgs e)
        {
           backupModel.SetPauseState(BackupViewModel.PauseStates.NotPaused, 0);
        }

        /// <summary>
        /// The timer is stopped first so it cannot request another resume. The service is then
        /// resumed and the menu item set back to offer Pause. The duration logged is the time since
        /// backupPauseStart: paused at 10:00:00 and resumed at 10:30:00 logs 00:30:00.
        /// </summary>
        private void ResumeBackup()
        {
            pauseBackupTimer.Stop();

            ServiceOperations.ResumeBackupService();
            pauseMenuItem.SetPauseMenu();

            DateTime now = System.DateTime.Now;
            TimeSpan span = now.Subtract(backupPauseStart);
            LANVADEXLogger.Debug(LogKey.StartupMessage, "Backup service resumed at " + now.ToLongDateString() + ", " + now.ToLongTimeString()
                + ". Total duration: " + span.ToString());

            if (BackupResumed != null)
                BackupResumed(this, new EventArgs());
        }

        /// <summary>
        /// Runs each time before the tray menu shows. While a restore is in progress, the header
        /// shows restore status, pausing is disabled and the restore item becomes a status link.
        /// Otherwise the header shows backup status and pausing is allowed.
        /// </summary>
        private void menu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (RestoreEngine.Instance.InProgress)
            {
                menuHeader.RefreshRestoreStatus();
                pauseMenuItem.Enabled = false;
                restoreMenuItem.Text = "View Restore Status...";
            }
            else
            {
                menuHeader.RefreshBackupStatus();
                pauseMenuItem.Enabled = true;
                restoreMenuItem.Text = "Restore Files...";
            }
        }

        private void trayIcon_MouseUp(System.Object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                OpenWindow();
            }
        }

        private void OnControlCenterClick(Object sender, EventArgs e)
        {
            OpenWindow();
        }

        /// <summary>
        /// Shows the window and picks the panel from the restore engine: the restore panel during a
        /// restore, the home panel otherwise. It is the only path that sets IsOpen to true; the
        /// minimized check and Activate then bring the window forward.
        /// </summary>
        private void OpenWindow()
        {
            Show();

            if (RestoreEngine.Instance.InProgress)
            {
                NavigateToRestore();
            }
            else
            {
                NavigateToHome();
            }

            IsOpen = true;

            if (WindowState == System.Windows.WindowState.Minimized)
            {
                WindowState = System.Windows.WindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// Goes straight to the restore panel whatever the restore state, then shows the window and
        /// brings it forward.
        /// </summary>
        private void OnRestoreFilesClick(Object sender, EventArgs e)
        {
            this.NavigateToRestore();
            Show();

            if (WindowState == System.Windows.WindowState.Minimized)
            {
                WindowState = System.Windows.WindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// Starts a pending restore, then blocks the calling thread, polling every 100 ms with no
        /// time limit, until RestoreEngine reports a restore in progress. After that it hands the
        /// navigation to the window's dispatcher, waiting at most two seconds for the call.
        /// </summary>
        public void AutomateRestoreFilesClick()
        {
            restoreViewModel.StartPendingRestore();

            while (!RestoreEngine.Instance.InProgress)
            {
                Thread.Sleep(100);
            }

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimeSpan(0, 0, 2), new ThreadStart(delegate()
            {
                this.NavigateToRestore();
                Show();

                if (WindowState == System.Windows.WindowState.Minimized)
                {
                    WindowState = System.Windows.WindowState.Normal;
                }
                Activate();
            }));

        }

        /// <summary>
        /// While BackupSelectorWindow.Instance is non-null, that window is restored from minimized
        /// and brought forward instead of opening a second selector.
        /// </summary>
        private void OnSelectFilesClick(Object sender, EventArgs e)
        {
            if (BackupSelectorWindow.Instance != null)
            {
                if (BackupSelectorWindow.Instance.WindowState == System.Windows.WindowState.Minimized)
                {
                    BackupSelectorWindow.Instance.WindowState = System.Windows.WindowState.Normal;
                }

                BackupSelectorWindow.Instance.Activate();
            }
            else
            {
                BackupSelectorWindow selectorWindow = new BackupSelectorWindow();
                selectorWindow.Show();
            }
        }

        /// <summary>
        /// Opens the account URL from resources through the shell; a failure is only logged, and
        /// the user sees nothing.
        /// </summary>
        private void OnMyAccountClick(Object sender, EventArgs e)
        {
            try
            {
                Process.Start(Properties.Resources.MyAccountURL);
            }
            catch (Exception x)
            {
                LANVADEXLogger.Error(LogKey.ErrorLaunchingMyAccount, String.Format("Error launching My Account"), x);
            }
        }

        /// <summary>
        /// After refreshing the message list, shows every promotion as a balloon. Dispatcher.Invoke
        /// runs the tray update on the application's UI thread and blocks this handler until it is
        /// done. The first action decides the balloon's last line: null ActionText gives "Click
        /// here to take action.", and no action or a DeleteMessageAction adds nothing. The action
        /// goes into Tag even when it is a DeleteMessageAction; the click handler ignores that
        /// case.
        /// </summary>
        private void OnPromotionAdded(PromotionEventArgs e)
        {
            RefreshMessages();

            IMessage message = ClientMessageBroker.Instance.GetPromotion(e.PromotionID);
            if (message != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke((ThreadStart)(() =>
                {
                    IMessageAction action = message.Actions.Any() ? message.Actions.First() : null;

                    String actionText = "";
                    if(action != null && action.GetType() != typeof(DeleteMessageAction))
                        actionText = action.ActionText == null ? "\nClick here to take action." : "\n" + action.ActionText;

                    // Show the message on the tray
                    LANVADEXLogger.Debug(LogKey.StartupMessage, "Showing promotion balloon with promotion id " + message.Id);
                    trayIcon.Tag = action;
                    trayIcon.BalloonTipTitle = "TormeTec";
                    trayIcon.BalloonTipText = message.MessageText + " " + actionText;
                    // Int32.MaxValue asks for the longest timeout; the system decides how long the
                    // balloon actually stays.
                    trayIcon.ShowBalloonTip(Int32.MaxValue);
                }));
            }
        }

        private void OnPromotionRemoved(PromotionEventArgs e)
        {
        }

        /// <summary>
        /// Same balloon logic as OnPromotionAdded, but only for High-priority messages; other
        /// messages appear only in the home panel through RefreshMessages.
        /// </summary>
        private void OnMessageAdded(MessageEventArgs e)
        {
            RefreshMessages();

            // If this is a high priority message we need to show it in the tray
            IMessage message = ClientMessageBroker.Instance.GetMessage(e.MessageKey);
            if (message != null && message.Priority == MessagePriority.High)
            {
                System.Windows.Application.Current.Dispatcher.Invoke((ThreadStart)(() =>
                {
                    IMessageAction action = message.Actions.Any() ? message.Actions.First() : null;

                    String actionText = "";
                    if(action != null && action.GetType() != typeof(DeleteMessageAction))
                        actionText = action.ActionText == null ? "\nClick here to take action." : "\n" + action.ActionText;

                    // Show the message on the tray
                    LANVADEXLogger.Debug(LogKey.StartupMessage, "Showing message balloon with message id " + message.Id);
                    trayIcon.Tag = action;
                    trayIcon.BalloonTipTitle = "TormeTec";
                    trayIcon.BalloonTipText = message.MessageText + " " + actionText;
                    trayIcon.ShowBalloonTip(Int32.MaxValue);
                }));
            }
        }

        private void OnMessageRemoved(MessageEventArgs e)
        {
            RefreshMessages();
        }

        /// <summary>
        /// Called from the constructor, broker events and the timer thread. With no home panel yet
        /// the messages are fetched and dropped; NavigateToHome loads them when it builds a panel.
        /// </summary>
        private void RefreshMessages()
        {
            IEnumerable<ClientMessage> messages = ClientMessageBroker.Instance.GetMessages();

            if (homePanel != null)
                homePanel.ShowMessages(messages);
        }

        /// <summary>
        /// Reads the action stored in Tag by the last balloon. A null action or a
        /// DeleteMessageAction is only logged. Any other action is invoked, and its
        /// ActionResultText, if set, is shown in a topmost modal box.
        /// </summary>
        private void OnMessageBalloonClicked(object sender, EventArgs e)
        {
            LANVADEXLogger.Debug(LogKey.StartupMessage, "Message balloon was clicked.");
            IMessageAction action = (IMessageAction)((NotifyIcon)sender).Tag;
            if (action != null && action.GetType() != typeof(DeleteMessageAction))
            {
                LANVADEXLogger.Debug(LogKey.StartupMessage, "Invoking action from message balloon click with message key " + action.MessageKey);
                action.Invoke();

                if (action.ActionResultText != null)
                {
                    CustomMessageBox customBox = new CustomMessageBox(null, action.ActionResultText);
                    customBox.Topmost = true;
                    customBox.ShowDialog();
                }
            }
            else
            {
                LANVADEXLogger.Debug(LogKey.StartupMessage, "Message balloon was clicked but the message is null.");
            }
        }

        /// <summary>
        /// Each step runs only when needed. It shows a hidden window, sets any non-Normal state
        /// (minimized or maximized) back to Normal, and activates the window if it is not already
        /// active.
        /// </summary>
        private void ActivateWindow()
        {
            if (this.Visibility != Visibility.Visible)
            {                
                Show();
            }

            if (WindowState != WindowState.Normal)
            {
                WindowState = WindowState.Normal;
            }
            if (IsActive == false)
            {
                Activate();
            }
        }

        #endregion

        #region Events Handlers
        private void HomeNavButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateToHome();
        }

        private void BackupNavButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateToBackup();
        }

        private void RestoreNavButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateToRestore();
        }

        private void HelpNavButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateToHelp();
        }

        /// <summary>
        /// Resumes a paused restore before rebuilding the home panel, so returning home restarts
        /// it. Each call builds a new HomePanel with a new HomeViewModel and rewires its three
        /// buttons.
        /// </summary>
        public void NavigateToHome()
        {
            ActivateWindow();

            if (restoreViewModel.State == RestoreState.Paused)
            {
                restoreViewModel.StartRestore();
            }

            EnableAllNavButtons();
            // The button of the current view is disabled after all are enabled, which marks where
            // the user is.
            HomeNavButton.IsEnabled = false;

            ContentPanel.Children.Clear();
            homePanel = new HomePanel(new HomeViewModel());
            homePanel.BackupClicked += new EventHandler<EventArgs>(HomePanel_BackupClicked);
            homePanel.RestoreClicked += new EventHandler<EventArgs>(HomePanel_RestoreClicked);
            homePanel.HelpClicked += new EventHandler<EventArgs>(HomePanel_HelpClicked);
            ContentPanel.Children.Add(homePanel);

            // Force refresh all messages
            Dispatcher.CurrentDispatcher.BeginInvoke(new ThreadStart(delegate
            {
                homePanel.ShowMessages(ClientMessageBroker.Instance.GetMessages());
            }));
        }

        /// <summary>
        /// A new panel on every visit, but always on the same restoreViewModel, so restore progress
        /// survives navigation.
        /// </summary>
        public void NavigateToRestore()
        {
            ActivateWindow();

            EnableAllNavButtons();
            RestoreNavButton.IsEnabled = false;

            ContentPanel.Children.Clear();
            RestorePanel restore = new RestorePanel(restoreViewModel);
            ContentPanel.Children.Add(restore);
        }

        /// <summary>
        /// Like NavigateToRestore, the new panel shares backupModel, so it shows the same pause
        /// state as the tray menu.
        /// </summary>
        public void NavigateToBackup()
        {
            ActivateWindow();

            EnableAllNavButtons();
            BackupNavButton.IsEnabled = false;

            BackupStatusPanel backupControl = new BackupStatusPanel(backupModel);
            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(backupControl);
        }

        private void HomePanel_RestoreClicked(object sender, EventArgs e)
        {
            this.NavigateToRestore();
        }

        private void HomePanel_BackupClicked(object sender, EventArgs e)
        {
            this.NavigateToBackup();
        }

        private void HomePanel_HelpClicked(object sender, EventArgs e)
        {
            this.NavigateToHelp();
        }

        /// <summary>
        /// Unlike the other navigation methods it does not call ActivateWindow; it only swaps the
        /// content.
        /// </summary>
        public void NavigateToHelp()
        {
            EnableAllNavButtons();
            HelpNavButton.IsEnabled = false;

            ContentPanel.Children.Clear();
            HelpPanel help = new HelpPanel();
            ContentPanel.Children.Add(help);
        }

        /// <summary>
        /// Also resets visibility, which undoes HideAllNavButtons; each navigation then disables
        /// only its own button.
        /// </summary>
        private void EnableAllNavButtons()
        {
            HomeNavButton.Visibility = Visibility.Visible;
            BackupNavButton.Visibility = Visibility.Visible;
            RestoreNavButton.Visibility = Visibility.Visible;
            HelpNavButton.Visibility = Visibility.Visible;

            HomeNavButton.IsEnabled = true;
            BackupNavButton.IsEnabled = true;
            RestoreNavButton.IsEnabled = true;
            HelpNavButton.IsEnabled = true;
        }

        /// <summary>
        /// Hidden keeps the buttons' layout space while hiding them; only ShowDeactivatedMachine
        /// calls this.
        /// </summary>
        private void HideAllNavButtons()
        {
            HomeNavButton.Visibility = Visibility.Hidden;
            BackupNavButton.Visibility = Visibility.Hidden;
            RestoreNavButton.Visibility = Visibility.Hidden;
            HelpNavButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Cancels the close and hides the window, so Instance, the tray icon and both view models
        /// stay alive. Clearing the content drops the current panel; the next navigation builds a
        /// new one.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;
            IsOpen = false;

            ContentPanel.Children.Clear();
        }

        /// <summary>
        /// Navigates home only when no panel is present yet, so a panel placed by an earlier
        /// navigation is kept.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ContentPanel.Children.Count == 0)
            {
                this.NavigateToHome();
            }
        }

        private void backupModel_PauseCompleteInvoked(object sender, EventArgs e)
        {
            // Posted to the window's dispatcher without waiting, so the tray item changes to offer
            // Resume on its own thread; an error there is logged.
            this.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                try
                {
                    pauseMenuItem.SetResumeMenu();
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.StartupMessage, "Error pausing the backup services.", ex);
                }
            }));

        }

        /// <summary>
        /// Pauses the service, then blocks this handler's thread for 5 seconds before marking the
        /// model Paused and raising BackupPaused. Because the timer starts after that sleep, a
        /// pause of 3600000 ms lasts about one hour and five seconds before OnPauseBackupElapsed
        /// asks for a resume.
        /// </summary>
        private void backupModel_PauseInvoked(object sender, PauseBackupEventArgs e)
        {
            LANVADEXLogger.Debug(LogKey.StartupMessage, "Pausing backup service");
            ServiceOperations.PauseBackupService();

            ///////// BACKSTOP TO MAKE SURE WE REALLY PAUSE THE SERVICE
            Thread.Sleep(5000);
            backupModel.SetPauseState(BackupViewModel.PauseStates.Paused, 0);

            if (BackupPaused != null)
                BackupPaused(this, new EventArgs());

            backupPauseStart = System.DateTime.Now;
            LANVADEXLogger.Debug(LogKey.StartupMessage, "Backup service paused at " + backupPauseStart.ToLongDateString() + ", " + backupPauseStart.ToLongTimeString());

            // Timer.Interval rejects zero or negative values with an ArgumentException, so
            // DurationMS must be positive.
            pauseBackupTimer.Interval = e.DurationMS;
            pauseBackupTimer.Start();
        }

        public void ShowDeactivatedMachine()
        {
            // Invoke runs the whole swap on the window's UI thread and blocks the caller until it
            // finishes, so any thread may call this. The navigation buttons stay hidden until a
            // navigation method calls EnableAllNavButtons, and pausing the restore stops it from
            // continuing.
            this.Dispatcher.Invoke((System.Action)delegate()
            {
                // Hide all of the buttons
                HideAllNavButtons();

                // Clear the content panel and show the deactivated machine panel
                ContentPanel.Children.Clear();
                ContentPanel.Children.Add(new DeactivatedMachinePanel());

                // Since we no longer allow access prevent restoring as well
                restoreViewModel.PauseRestore();

                Show();
            });
        }

        #endregion
    }
}
