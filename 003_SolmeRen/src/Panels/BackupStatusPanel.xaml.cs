/*
 * WPF user control that shows the current backup state: restore running, busy, paused, pausing,
 * scanning, in progress, complete, or storage limit reached. A System.Timers.Timer, scanner events
 * and model pause/resume events all call RefreshStatus. That method refreshes the model on the
 * calling thread and marshals visibility changes to the UI thread through Dispatcher.Invoke. Each
 * Show*UI method sets the visibility of a group of named elements for one state. The timer fires
 * hourly while the panel is unloaded, every minute while loaded, and every 10 seconds once a scan
 * has been seen. Pause requests go through OnPauseClick on a pool thread.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;
using SolmeRen.BackupSelector;
using SolmeRen.ViewModels;
using SolmeRen.Controls;
using SolmeRen.Workers;
using SOLROTIA.Logging;
using SOLROTIA.Restore;
using SOLROTIA.Common.Threading;

namespace SolmeRen.Panels
{
    /// <summary>
    /// Interaction logic for BackupStatusPanel.xaml
    /// </summary>
    public partial class BackupStatusPanel : UserControl
    {
        /// <summary>
        /// Also the DataContext. It supplies PauseState, PercentComplete and SourcePCName, and
        /// raises the pause-complete and resume events handled below.
        /// </summary>
        private BackupViewModel model;
        /// <summary>
        /// Its Elapsed event runs on a pool thread, which is why RefreshStatus marshals all UI work
        /// through the Dispatcher. model_ResumeInvoked replaces the instance.
        /// </summary>
        private Timer refreshTimer;
        /// <summary>
        /// True until the first refresh that runs outside a restore. A restore sets it back to
        /// true, so the busy UI can show again afterwards.
        /// </summary>
        private bool refreshOnLoad = true;

        /// <summary>
        /// Opened through the shell by ChooseFilesLink_Click. The next constant is used by
        /// LimitReachedLink_Click.
        /// </summary>
        private const string URL_CHOOSEFILES = "http://support.backup-vendor.example/kb_article.php?ref=9053-YKCM-4825";
        private const string URL_ExceedAllowedSpace = "https://www.backup-vendor.example/subscription.aspx";

        // Timer intervals
        private const double REFRESH_INTERVAL_SCAN = 10000;

        /// <summary>
        /// 60000 ms is 60 seconds, used while the panel is loaded. The scan interval above is 10
        /// seconds.
        /// </summary>
        private const double REFRESH_INTERVAL = 60000;
        /// <summary>
        /// 3600000 ms is one hour. It is used while the panel is unloaded and for the initial
        /// timer.
        /// </summary>
        private const double REFRESH_INTERVAL_LONG = 3600000;

        /// <summary>
        /// DataContext is set before InitializeComponent, so the XAML bindings see the model as
        /// soon as they are created.
        /// </summary>
        public BackupStatusPanel(BackupViewModel model)
        {
            this.model = model;
            this.DataContext = model;

            InitializeComponent();

            // These are anonymous lambdas, so they cannot be unsubscribed. Scan start and end
            // trigger a refresh whether or not the panel is loaded.
            BackupFileScanner.Instance.ScanStarted += (e, x) => { RefreshStatus(); };
            BackupFileScanner.Instance.ScanCompleted += (e, x) => { RefreshStatus(); };

            // Start refreshTimer as not visible
            refreshTimer = new Timer(REFRESH_INTERVAL_LONG);
            // The timer is created but not started. Its first Start happens at the end of
            // RefreshStatus.
            refreshTimer.Elapsed += new ElapsedEventHandler(refreshTimer_Elapsed);
        }

        /// <summary>
        /// BeginInvoke queues the UI update on the Dispatcher without waiting. This also undoes the
        /// disabled state and wait cursor that ShowPausingUI sets.
        /// </summary>
        void model_PauseCompleteInvoked(object sender, EventArgs e)
        {
            // Setting the state doesn't put it in the correct state, so we need to toggle manually.
            this.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
            {
                ShowBackupPausedUI();

                SetParentWindowCursor(Cursors.Arrow);
                this.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Besides updating the UI, this stops refreshTimer and replaces it with a new 60 second
        /// timer.
        /// </summary>
        void model_ResumeInvoked(object sender, EventArgs e)
        {
            // Queued asynchronously, so the timer replacement and the refresh below go ahead
            // without waiting for the UI thread.
            this.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
            {
                ShowBackupInProgressUI();

                this.IsEnabled = true;
                SetParentWindowCursor(Cursors.Arrow);
            }));

            // The old timer is stopped and disposed before the field is overwritten, so two timers
            // never drive refreshes at once.
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
            }

            // The new timer is not started here. The RefreshStatus call below starts it when it
            // finishes.
            refreshTimer = new Timer(REFRESH_INTERVAL);
            refreshTimer.Elapsed += new ElapsedEventHandler(refreshTimer_Elapsed);

            RefreshStatus();
        }

        /// <summary>
        /// Subscribes here rather than in the constructor so Unloaded can remove the same handlers.
        /// The first refresh is queued on the thread pool so model.RefreshStatus does not block the
        /// UI thread while the panel loads.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            model.PauseCompleteInvoked += new EventHandler<EventArgs>(model_PauseCompleteInvoked);
            model.ResumeInvoked += new EventHandler<EventArgs>(model_ResumeInvoked);

            if (refreshTimer != null)
                refreshTimer.Interval = REFRESH_INTERVAL;  // Timer must be running while panel is loaded

            ThreadPoolWrapper.QueueWithCatch(() => { RefreshStatus(); });
        }

        /// <summary>
        /// The handlers are removed with new delegates of the same target and method, which match
        /// the ones added in Loaded. The timer is only slowed to one hour, not stopped.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            model.PauseCompleteInvoked -= new EventHandler<EventArgs>(model_PauseCompleteInvoked);
            model.ResumeInvoked -= new EventHandler<EventArgs>(model_ResumeInvoked);

            if (refreshTimer != null)
                refreshTimer.Interval = REFRESH_INTERVAL_LONG;

            // Reset displayed priorities
            this.BetweenComputersContainer.Visibility = System.Windows.Visibility.Hidden;
            this.BusyIndicator.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPausedText.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Interval Timer Elapsed event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void refreshTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a pool thread.
            RefreshStatus();
        }

        /// <summary>
        /// Refreshes the status from the control server.
        /// </summary>
        private void RefreshStatus()
        {
            // Stopping first keeps Elapsed from firing during a slow refresh. Each normal exit
            // below starts the timer again, so the next tick comes one full interval after this
            // refresh. If anything throws before that, the timer stays stopped until another
            // caller runs RefreshStatus.
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
            }

            // While a restore runs, the model is not refreshed; the timer keeps running so the
            // status is checked again once the restore is done.
            if (RestoreEngine.Instance.InProgress)
            {
                // A restore in running, don't allow them to pause, resume, or click to view files
                this.Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                {
                    // Dispatcher.Invoke blocks the calling thread until the UI thread has run this
                    // block.
                    ProtectedFileCount.Visibility = Visibility.Visible;
                    UnprotectedFileCount.Visibility = Visibility.Visible;

                    ShowRestoreInProgressUI();
                }));

                refreshOnLoad = true;   // Get an accurate status when the restore is done

                if (refreshTimer != null)
                {
                    refreshTimer.Start();
                }

                return;
            }
            else
            {
                if (refreshOnLoad)
                {
                    // Exact equality with 1.0 means complete. For example, 0.999 still shows the
                    // busy UI, but 1.0 goes straight to the model refresh.
                    if (model.PercentComplete != 1D)
                    {
                        // Only show this on first load
                        this.Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                        {
                            // Show the busy UI - only show this on first load
                            ShowBusyUI("Collecting backup information...");
                        }));
                    }

                    // Cleared so that every later refresh takes the branch below instead of the
                    // busy UI.
                    refreshOnLoad = false;
                }
                else
                {
                    // Shown before the model refresh returns. The paused, restore and limit states
                    // hide PausePanel again below.
                    this.Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                    {
                        BetweenComputersContainer.Visibility = Visibility.Visible;
                        PausePanel.Visibility = Visibility.Visible;
                    }));
                }

                // Get updated status
                model.RefreshStatus();
            }

            // Runs after model.RefreshStatus, which ran on the calling thread and not on the
            // Dispatcher. The state chosen is the storage limit first, then PauseState, then
            // scanning, then percent complete. For example, with NotPaused, no scan and
            // PercentComplete 0.4, the in-progress UI is shown.
            this.Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
            {
                ProtectedFileCount.Visibility = Visibility.Visible;
                UnprotectedFileCount.Visibility = Visibility.Visible;
                BusyIndicator.Visibility = Visibility.Hidden;
                BetweenComputersContainer.Visibility = Visibility.Visible;
                FileDetailsPanel.Visibility = Visibility.Visible;

                if (AccountStatusMonitor.StorageLimitReached)
                {
                    // The AccountStatusMonitor does it's own querying of the status from the cloud, so use it's status
                    ShowStorageLimitReachedUI();
                }
                else
                {
                    // A PauseState value other than these three cases leaves the visibilities set
                    // just above.
                    switch (model.PauseState)
                    {
                        case BackupViewModel.PauseStates.Paused:
                            ShowBackupPausedUI();
                            break;

                        case BackupViewModel.PauseStates.IsPausing:
                            ShowPausingUI();
                            break;

                        case BackupViewModel.PauseStates.NotPaused:

                            // The 10 second interval set here stays in force after the scan ends.
                            // It changes only when Loaded, Unloaded or model_ResumeInvoked sets or
                            // replaces the timer.
                            if (BackupFileScanner.Instance.IsScanning)
                            {
                                ShowScanRunningUI();

                                // While the scan is happening, the scan will appear slow due to thread throttling,
                                // so refresh often so the user is informed of the file count as they happen
                                refreshTimer.Interval = REFRESH_INTERVAL_SCAN;
                            }
                            else if (model.PercentComplete == 1D)
                            {
                                ShowBackupCompleteUI();
                            }
                            else
                            {
                                ShowBackupInProgressUI();
                            }
                            break;
                    }
                }

                // Resets this control's cursor only. The parent window's cursor is handled by
                // SetParentWindowCursor.
                this.Cursor = Cursors.Arrow;
            }));

            // Restarted after the UI update, so the countdown begins once this refresh is fully
            // done.
            refreshTimer.Start();
        }

        private void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts only in the Paused state. A duration of 0 goes with the NotPaused request.
            if (model.PauseState == BackupViewModel.PauseStates.Paused)
            {
                model.SetPauseState(BackupViewModel.PauseStates.NotPaused, 0);
            }
        }

        /// <summary>
        /// The duration is in milliseconds. The timer is stopped and not restarted here. The next
        /// RefreshStatus, from Loaded, the resume handler or a scan event, starts it again.
        /// </summary>
        private void OnPauseClick(long duration)
        {
            // If they click multiple times, multiple pause messages will be sent.
            PausePanel.IsEnabled = false;

            if (refreshTimer != null)
            {
                refreshTimer.Stop();
            }

            this.Cursor = Cursors.Wait;
            // This also disables the whole control and sets the parent's wait cursor. Only
            // model_PauseCompleteInvoked or model_ResumeInvoked undo that. The callback below
            // re-enables just PausePanel and this control's cursor.
            ShowPausingUI();

            ThreadPoolWrapper.QueueWithCatch(() =>
            {
                // Runs on a pool thread, so a slow pause request does not freeze the UI.
                model.SetPauseState(BackupViewModel.PauseStates.IsPausing, duration);

                this.Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                {
                    PausePanel.IsEnabled = true;
                    this.Cursor = Cursors.Arrow;     // Reset mouse
                }));
            });
        }

        private void Pause2Button_Click(object sender, RoutedEventArgs e)
        {
            // 2 * 3600 * 1000 = 7,200,000 ms. This is int arithmetic widened to long.
            OnPauseClick(2 * 3600 * 1000);     // Milliseconds
        }

        private void Pause4Button_Click(object sender, RoutedEventArgs e)
        {
            // 14,400,000 ms.
            OnPauseClick(4 * 3600 * 1000);      // Milliseconds (4 hours)
        }

        private void Pause8Button_Click(object sender, RoutedEventArgs e)
        {
            // 28,800,000 ms, well within int range before widening to long.
            OnPauseClick(8 * 3600 * 1000);     // Milliseconds
        }

        private void ViewFilesLink_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while a database rebuild is in process.
            if (DatabaseProxy.IsRebuildInProcess())
            {
                return;
            }

            // Keeps a single selector window: an existing one is restored if minimized and brought
            // forward, otherwise a new one is created.
            if (BackupSelectorWindow.Instance != null)
            {
                if (BackupSelectorWindow.Instance.WindowState == WindowState.Minimized) BackupSelectorWindow.Instance.WindowState = WindowState.Normal;

                BackupSelectorWindow.Instance.Activate();
            }
            else
            {
                var selector = new BackupSelectorWindow();
                selector.Show();
            }
        }

        private void LimitReachedLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Process.Start on a URL opens it with the shell's default handler. A failure is
                // logged here and not rethrown.
                System.Diagnostics.Process.Start(URL_ExceedAllowedSpace);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.DN_BACKUPSTATUSPANEL, "Error launching website", ex);
            }
        }

        private void ChooseFilesLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same handling as LimitReachedLink_Click, with a different target.
                System.Diagnostics.Process.Start(URL_CHOOSEFILES);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.DN_BACKUPSTATUSPANEL, "Error launching website", ex);
            }
        }

        private void SetParentWindowCursor(Cursor cursor)
        {
            Window parent = ControlHelper.GetParentWindow(this);

            // Does nothing when no parent window is found.
            if (parent != null)
            {
                ControlHelper.GetParentWindow(this).Cursor = cursor;
            }
        }

        /// <summary>
        /// Elements this method does not set keep their previous state. For example, ResumeButton
        /// and ArrowAnimation stay as the last state left them. The other Show*UI methods follow
        /// the same pattern with their own sets.
        /// </summary>
        private void ShowBusyUI(string details)
        {
            this.ProgressBar.Visibility = Visibility.Hidden;
            this.BusyIndicator.Visibility = Visibility.Visible;
            this.BetweenComputersContainer.Visibility = Visibility.Hidden;
            this.FileDetailsPanel.Visibility = System.Windows.Visibility.Hidden;
            this.PausePanel.Visibility = System.Windows.Visibility.Hidden;
            this.ProtectedFileCount.Visibility = System.Windows.Visibility.Hidden;
            this.UnprotectedFileCount.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPausedText.Visibility = Visibility.Hidden;
            this.UnprotectableFileMessage.Visibility = System.Windows.Visibility.Hidden;
            this.BusyDetails.Text = details;
            this.BusyDetails.Visibility = System.Windows.Visibility.Visible;
            this.ScanningText.Visibility = Visibility.Hidden;
            this.InfoText.Visibility = Visibility.Visible;
            this.LimitReachedText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Reuses BackupPausedText for the restore message. It also re-enables ResumeButton and
        /// resets the parent cursor, which ShowPausingUI may have changed.
        /// </summary>
        private void ShowRestoreInProgressUI()
        {
            this.ProgressBar.Visibility = Visibility.Hidden;
            this.BusyDetails.Visibility = System.Windows.Visibility.Collapsed;
            this.BackupPausedText.Text = "Backup is paused while restore is running.";
            this.BackupPausedText.Visibility = System.Windows.Visibility.Visible;
            this.UnprotectableFileMessage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentageCount.Visibility = System.Windows.Visibility.Hidden;
            this.BackupDetails.Visibility = System.Windows.Visibility.Hidden;
            this.BusyIndicator.Visibility = System.Windows.Visibility.Hidden;
            this.ResumeButton.Visibility = System.Windows.Visibility.Hidden;
            this.PausePanel.Visibility = Visibility.Hidden;
            this.ArrowAnimation.Visibility = System.Windows.Visibility.Hidden;
            this.ScanningText.Visibility = Visibility.Hidden;
            this.InfoText.Visibility = Visibility.Visible;
            this.LimitReachedText.Visibility = Visibility.Hidden;

            // Reset the resume button back to enabled
            this.ResumeButton.IsEnabled = true;

            // Reset the cursor
            SetParentWindowCursor(Cursors.Arrow);
        }

        /// <summary>
        /// The only state that shows ResumeButton. ResumeButton_Click then requests NotPaused.
        /// </summary>
        private void ShowBackupPausedUI()
        {
            this.ProgressBar.Visibility = Visibility.Hidden;
            this.PausePanel.Visibility = Visibility.Hidden;
            this.BusyDetails.Visibility = System.Windows.Visibility.Collapsed;
            this.BackupPausedText.Text = "Backup is paused.";
            this.UnprotectableFileMessage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPausedText.Visibility = System.Windows.Visibility.Visible;
            this.BackupPercentage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentageCount.Visibility = System.Windows.Visibility.Hidden;
            this.BackupDetails.Visibility = System.Windows.Visibility.Hidden;
            this.ArrowAnimation.Visibility = System.Windows.Visibility.Hidden;
            this.ResumeButton.Visibility = Visibility.Visible;
            this.ScanningText.Visibility = Visibility.Hidden;
            this.InfoText.Visibility = Visibility.Visible;
            this.LimitReachedText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The detail text comes from model.SourcePCName at the time of the call, so it only
        /// updates on the next call.
        /// </summary>
        private void ShowBackupInProgressUI()
        {
            // progress spinner
            this.ProgressBar.Visibility = Visibility.Hidden;
            this.BusyDetails.Visibility = System.Windows.Visibility.Collapsed;
            this.ArrowAnimation.Visibility = System.Windows.Visibility.Visible;
            this.BackupPausedText.Visibility = Visibility.Hidden;
            this.UnprotectableFileMessage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentage.Visibility = System.Windows.Visibility.Visible;
            this.BackupPercentageCount.Visibility = System.Windows.Visibility.Visible;
            this.BackupDetails.Visibility = System.Windows.Visibility.Visible;
            this.BackupDetailsText.Text = "Backing up files for " + model.SourcePCName;
            this.ResumeButton.Visibility = System.Windows.Visibility.Hidden;
            this.PausePanel.Visibility = Visibility.Visible;
            this.ScanningText.Visibility = Visibility.Hidden;
            this.InfoText.Visibility = Visibility.Visible;
            this.LimitReachedText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows UnprotectableFileMessage, which opens a dialog when clicked. ResumeButton and
        /// PausePanel keep their previous visibility here.
        /// </summary>
        private void ShowBackupCompleteUI()
        {
            this.ProgressBar.Visibility = Visibility.Hidden;
            this.BusyDetails.Visibility = System.Windows.Visibility.Collapsed;
            this.BackupPausedText.Text = "All of your files are protected.";
            this.UnprotectableFileMessage.Visibility = System.Windows.Visibility.Visible;
            this.BackupPausedText.Visibility = System.Windows.Visibility.Visible;
            this.BackupPercentage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentageCount.Visibility = System.Windows.Visibility.Hidden;
            this.BackupDetails.Visibility = System.Windows.Visibility.Hidden;
            this.ArrowAnimation.Visibility = System.Windows.Visibility.Hidden;
            this.ScanningText.Visibility = Visibility.Hidden;
            this.InfoText.Visibility = Visibility.Visible;
            this.LimitReachedText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// ScanningText replaces InfoText, and the progress bar is shown. ResumeButton and
        /// PausePanel are not changed.
        /// </summary>
        private void ShowScanRunningUI()
        {
            this.BusyDetails.Visibility = System.Windows.Visibility.Collapsed;
            this.BackupDetailsText.Text = "File/Folder scan in progress...";
            this.ProgressBar.Visibility = System.Windows.Visibility.Visible;
            this.BackupPausedText.Visibility = Visibility.Hidden;
            this.UnprotectableFileMessage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentage.Visibility = System.Windows.Visibility.Visible;
            this.BackupPercentageCount.Visibility = System.Windows.Visibility.Visible;
            this.BackupDetails.Visibility = System.Windows.Visibility.Visible;
            this.ArrowAnimation.Visibility = System.Windows.Visibility.Hidden;
            this.InfoText.Visibility = System.Windows.Visibility.Hidden;
            this.ScanningText.Visibility = System.Windows.Visibility.Visible;
            this.LimitReachedText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The text is shown before the request is sent. The paused state replaces it when the
        /// model reports completion.
        /// </summary>
        private void ShowPausingUI()
        {
            this.ProgressBar.Visibility = Visibility.Hidden;
            this.BusyDetails.Visibility = System.Windows.Visibility.Collapsed;
            this.BackupPausedText.Text = "Pausing Backup...";
            this.BackupPausedText.Visibility = System.Windows.Visibility.Visible;
            this.UnprotectableFileMessage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentage.Visibility = System.Windows.Visibility.Hidden;
            this.BackupPercentageCount.Visibility = System.Windows.Visibility.Hidden;
            this.BackupDetails.Visibility = System.Windows.Visibility.Hidden;
            this.ArrowAnimation.Visibility = System.Windows.Visibility.Hidden;
            this.ScanningText.Visibility = Visibility.Hidden;
            this.InfoText.Visibility = Visibility.Visible;
            this.LimitReachedText.Visibility = Visibility.Hidden;

            // If they come to this window while it's pausing here, no events are fired.  To give them 
            // feedback, disable this window and set the cursor to a wait cursor.

            IsEnabled = false;
            SetParentWindowCursor(Cursors.Wait);
        }

        /// <summary>
        /// Used whenever AccountStatusMonitor reports the storage limit, whatever the pause state
        /// is. InfoText is swapped for LimitReachedText.
        /// </summary>
        private void ShowStorageLimitReachedUI()
        {
            ProgressBar.Visibility = Visibility.Hidden;
            PausePanel.Visibility = Visibility.Hidden;
            BusyDetails.Visibility = System.Windows.Visibility.Collapsed;
            BackupPausedText.Text = "Backup Stopped.";
            UnprotectableFileMessage.Visibility = System.Windows.Visibility.Hidden;
            BackupPausedText.Visibility = System.Windows.Visibility.Visible;
            BackupPercentage.Visibility = System.Windows.Visibility.Hidden;
            BackupPercentageCount.Visibility = System.Windows.Visibility.Hidden;
            BackupDetails.Visibility = System.Windows.Visibility.Hidden;
            ArrowAnimation.Visibility = System.Windows.Visibility.Hidden;
            ResumeButton.Visibility = Visibility.Hidden;     // We won't show the retry button
            ScanningText.Visibility = Visibility.Hidden;
            InfoText.Visibility = Visibility.Hidden;
            LimitReachedText.Visibility = Visibility.Visible;   // Show our limit reached stuff
        }

        private void UnprotectableFileMessage_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A modal dialog owned by the parent window. ShowDialog blocks until it is closed.
            new UnprotectableFileDialog()
            {
                Owner = Controls.ControlHelper.GetParentWindow(this)
            }.ShowDialog();
        }
    }
}
