/*
 * Shows a restore's progress and lets the user pause, resume, cancel or finish it, with each
 * screen state drawn by a Show… helper. The panel subscribes to the view model's events on load
 * and detaches them on unload. Those events can arrive off the UI thread, so every helper marshals
 * its control changes through the Dispatcher. Button clicks check model.State, update the UI at
 * once to a "pausing" or "cancelling" busy state, and queue the model call through
 * ThreadPoolWrapper.QueueWithCatch. Once that call returns, the queued work draws the settled
 * state. SetUI maps the current state to the matching helper, both on load and on every
 * StateChanged event.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolmeRen.Controls;
using SolmeRen.ViewModels;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Restore.EngineEvents;

namespace SolmeRen.Panels
{
    public partial class RestoreStatusPanel
    {
        #region PrivateData

        /// <summary>
        /// Body text for the running state. ShowInProgressUI writes it into InfoText.
        /// </summary>
        private const string RESTORING_TEXT = "Your files are being restored. Any files already on your hard drive will not be restored. These files, and the newly restored files are tracked in the green circle above. The files we are still restoring are tracked in the red circle. The recovered files will be placed in a special Lifeboat Restore folder on your desktop.";
        /// <summary>
        /// Body text for the paused state, written by ShowPausedUI. The button it names is
        /// PauseButton, which ShowPausedUI relabels with RESUME_BUTTON_LABEL.
        /// </summary>
        private const string PAUSED_TEXT = "The restore process is paused. Click the \"Resume\" button to continue the process.";
        /// <summary>
        /// PauseButton shows one of these two labels. PauseButton_Click chooses between pausing and
        /// resuming by model.State, not by the label.
        /// </summary>
        private const string PAUSE_BUTTON_LABEL = "Pause Restore";
        private const string RESUME_BUTTON_LABEL = "Resume Restore";
        /// <summary>
        /// Normal label for the cancel button. In the cancelled, completed and error screens the
        /// same button is relabelled "New Restore" or "Finish".
        /// </summary>
        private const string CANCEL_BUTTON_LABEL = "Cancel Restore";

        /// <summary>
        /// The view model behind the panel. It is the source of State, IsInitComplete and
        /// RestoredToLocations, and the target of the pause, start and cancel calls.
        /// </summary>
        private RestoreViewModel model;

        #endregion

        #region Public Events

        /// <summary>
        /// Raised by CancelButton_Click when the user presses the cancel button while the state is
        /// Cancelled or Completed, that is, when the button reads "New Restore" or "Finish".
        /// </summary>
        public event EventHandler<EventArgs> OnNew;

        #endregion

        #region Constructor/Destructor
        
        public RestoreStatusPanel(RestoreViewModel model)
        {
            // DataContext is set before InitializeComponent, so bindings declared in the markup
            // see the model from the start.
            this.model = model;
            DataContext = model;
            InitializeComponent();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The model signals that initialization has finished, so the "gathering restore
        /// information" busy screen gives way to the running layout.
        /// </summary>
        private void model_InitComplete(object sender, DatabaseInitEventArgs e)
        {
            ShowInProgressUI();
        }

        private void model_Error(object sender, ClientAppEventArgs<string> e)
        {
            // Marshals to the UI thread and waits at most two seconds. It switches to an error
            // layout: the message goes in InfoText, the pause button and transfer graphic are
            // hidden, and the cancel button is relabelled "New Restore".
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new TimeSpan(0, 0, 2), new ThreadStart(() =>
                                                            {
                                                                RestorePausedText.Text = "Unable to Complete Restore";
                                                                CancelButtonText.Text = "New Restore";
                                                                InfoText.Text = e.Value;

                                                                ShowNotBusy();
                                                                BetweenComputersContainer.Visibility = Visibility.Collapsed;
                                                                PauseButton.Visibility = Visibility.Collapsed;
                                                                ViewFilesText.Visibility = Visibility.Collapsed;
                                                                FileDetailsPanel.Visibility = Visibility.Visible;
                                                                InfoPanel.Visibility = Visibility.Visible;
                                                                InfoText.Visibility = Visibility.Visible;
                                                                RestorePausedText.Visibility = Visibility.Visible;
                                                            }));
        }

        private void model_InsufficientSpace(object sender, ClientAppEventArgs<string> e)
        {
            // Clears the busy indicator first, so it is not left spinning behind the modal message
            // box that shows the model's space message.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new TimeSpan(0, 0, 2), new ThreadStart(() =>
                                                             {
                                                                ShowNotBusy();
                                                                CustomMessageBox scm = new CustomMessageBox(ControlHelper.GetParentWindow(this), e.Value);
                                                                scm.ShowDialog();
                                                             }));
        }

        private void OnPause()
        {
            // A finished or cancelled restore cannot be paused, so this returns without touching
            // the UI.
            if (model.State == RestoreState.Cancelled || model.State == RestoreState.Completed)
            {
                return;
            }

            // Buttons are disabled and the busy text is shown before the model call is queued. A
            // second click therefore cannot start another pause while this one runs.
            ShowIsPausingUI();

            // PauseRestore runs as queued work. ShowPausedUI marshals back through the Dispatcher,
            // so the lambda works from any thread.
            ThreadPoolWrapper.QueueWithCatch(() =>
            {
                model.PauseRestore();

                ShowPausedUI();
            });
        }

        private void OnResume()
        {
            // Both buttons stay disabled until ShowInProgressUI re-enables them, after
            // StartRestore has returned.
            DisableControls();
            ShowBusy("Resuming restore process...");

            ThreadPoolWrapper.QueueWithCatch(() =>
            {
                model.StartRestore();

                ShowInProgressUI();
            });
        }

        private void model_RestoreComplete(object sender, ClientAppEventArgs<long> e)
        {
            // e.Value is the restored-file count. A count of 0 selects the "No Files Need
            // Restoring" wording in ShowCompleteUI.
            ShowCompleteUI(e.Value);
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            // One button toggles by state: Restoring pauses and Paused resumes. Any other state,
            // such as Pausing or Cancelled, only logs a warning.
            if (model.State == RestoreState.Restoring)
            {
                OnPause();
            }
            else if (model.State == RestoreState.Paused)
            {
                OnResume();
            }
            else
            {
                LANVADEXLogger.Warn(LogKey.GenericClientApp, "The restore pause button was in an invalid state.");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // In a finished or cancelled state the button reads "Finish" or "New Restore". It
            // resets its label, hides the restore widgets and raises OnNew instead of cancelling.
            if (model.State == RestoreState.Cancelled || model.State == RestoreState.Completed)
            {
                RestorePausedText.Visibility = Visibility.Collapsed;
                CancelButtonText.Text = CANCEL_BUTTON_LABEL;
                CancelRestoreButton.Visibility = Visibility.Collapsed;
                RestorePausedText.Visibility = Visibility.Collapsed;
                BetweenComputersContainer.Visibility = Visibility.Collapsed;
                // OnNew is raised only when a handler is attached. With none attached, the click
                // only resets the controls.
                if (OnNew != null)
                {
                    OnNew(this, new EventArgs());
                }
            }
            else
            {
                // This branch is reached only when the state is neither Cancelled nor Completed,
                // so PromptForCancel always shows its Yes/No box here. A "No" or a dismissed box
                // returns false and leaves the restore running.
                if (!PromptForCancel())
                {
                    return;
                }

                ShowIsCancellingUI();

                // CancelRestore runs as queued work, and the cancelled layout is drawn through the
                // Dispatcher after it returns.
                ThreadPoolWrapper.QueueWithCatch(() =>
                {
                    model.CancelRestore();

                    ShowCancelledUI();
                });
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing a web address to Process.Start lets the shell open it with the default
            // handler.
            Process.Start("http://www.backupvendor.example/support.aspx");
        }

        private void ViewFilesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenRestoredFileLocations();
        }

        #endregion

        #region Private Methods

        private void OpenRestoredFileLocations()
        {
            // A null or empty list gets a message box instead of no visible reaction.
            if (model.RestoredToLocations == null || model.RestoredToLocations.Count() == 0)
            {
                CustomMessageBox scm = new CustomMessageBox(ControlHelper.GetParentWindow(this), "There are currently no files restored.", CustomMessageBox.ButtonConfiguration.Ok);
                scm.ShowDialog();
            }
            else
            {
                foreach (string restoredLocation in model.RestoredToLocations)
                {
                    // One Explorer window opens per restored location. The path is quoted so that
                    // locations with spaces stay one argument, and /root roots the view at that
                    // folder.
                    Process.Start("explorer.exe", "/e,/root,\"" + restoredLocation + "\"");
                }
            }
        }

        private bool PromptForCancel()
        {
            // The default of true means a Completed state skips the dialog and counts as
            // confirmed. ShowDialog returns a nullable bool, and both null and false count as
            // "No". For example, closing the box gives null, so the result is false.
            bool? response = true;

            if (model.State != RestoreState.Completed)
            {
                CustomMessageBox scm = new CustomMessageBox(ControlHelper.GetParentWindow(this), "Are you sure you want to stop restoring files?", CustomMessageBox.ButtonConfiguration.YesNo);
                response = scm.ShowDialog();
            }

            return response.HasValue && (bool)response;
        }

        private bool PromptForClose()
        {
            // Same pattern as PromptForCancel, but with an OK/Cancel box that warns that closing
            // pauses the restore. A Completed state returns true without asking.
            bool? response = true;

            if (model.State != RestoreState.Completed)
            {
                CustomMessageBox scm = new CustomMessageBox(ControlHelper.GetParentWindow(this), "Closing this window will pause the restore process. \nYou can resume the process at a later time.", CustomMessageBox.ButtonConfiguration.OkCancel);
                response = scm.ShowDialog();
            }

            return response.HasValue && (bool)response;
        }

        # endregion

        #region Overrides

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches every handler attached in UserControl_Loaded. Without this, a panel that is
            // loaded again would get each model event twice, and an unloaded panel would keep
            // reacting to the model.
            model.Error -= model_Error;
            model.InsufficientSpace -= model_InsufficientSpace;
            model.InitComplete -= model_InitComplete;
            model.RestoreComplete -= model_RestoreComplete;
            model.StateChanged -= model_StateChanged;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            model.Error += model_Error;
            model.InsufficientSpace += model_InsufficientSpace;
            model.InitComplete += model_InitComplete;
            model.RestoreComplete += model_RestoreComplete;
            // StateChanged is attached last, just before SetUI. From here on, state changes redraw
            // the panel, and SetUI draws the state the model is already in.
            model.StateChanged += model_StateChanged;

            SetUI();
        }

        void model_StateChanged(object sender, ClientAppEventArgs<RestoreState> e)
        {
            // Every state transition redraws the whole layout for the new state through SetUI.
            SetUI();
        }

        private void SetUI()
        {
            // A state without a case leaves the current layout unchanged.
            switch (model.State)
            {
                case RestoreState.Restoring:
                    // While restoring, IsInitComplete separates the initial data-gathering phase,
                    // which shows a busy screen with only Cancel, from the actual transfer.
                    if (model.IsInitComplete)
                    {
                        ShowInProgressUI();
                    }
                    else
                    {
                        ShowGatheringRestoreDataUI();
                    }
                    break;
                case RestoreState.Pausing:
                    ShowIsPausingUI();
                    break;
                case RestoreState.Paused:
                    ShowPausedUI();
                    break;
                case RestoreState.Cancelled:
                    ShowCancelledUI();
                    break;
                case RestoreState.Completed:
                    // The real file count is not known here, so 1 is passed. Any nonzero value
                    // selects the "Your Restore Is Complete" wording. A count of 0 arrives only
                    // through model_RestoreComplete.
                    ShowCompleteUI(1);
                    break;
            }
        }

        private const string GATHERING_RESTORE_DATA_TEXT = "Gathering restore information... ";

        private void ShowGatheringRestoreDataUI()
        {
            // ShowBusy hides the transfer graphic and details. Only the cancel button is then made
            // visible, so a restore can be cancelled but not paused while gathering.
            ShowBusy(GATHERING_RESTORE_DATA_TEXT);

            Dispatcher.Invoke(delegate
            {
                CancelButtonText.Text = CANCEL_BUTTON_LABEL;
                CancelRestoreButton.Visibility = Visibility.Visible;
            });
        }

        private void ShowCompleteUI(long filesRestored)
        {
            // Runs on the UI thread because RestoreComplete can arrive from another thread. The
            // pause button is hidden and Cancel becomes "Finish", whose next click raises OnNew
            // through CancelButton_Click.
            Dispatcher.Invoke(delegate
                                 {
                                     ShowNotBusy();
                                     BetweenComputersContainer.Visibility = Visibility.Collapsed;
                                     RestorePercentage.Visibility = Visibility.Collapsed;
                                     RestoreDetails.Visibility = Visibility.Collapsed;
                                     PauseButton.Visibility = Visibility.Collapsed;
                                     CancelButtonText.Text = "Finish";
                                     EnableControls();

                                     // Zero restored files hides the "view files" link and the
                                     // arrow animation, since there is nothing to open.
                                     if (filesRestored == 0)
                                     {
                                         RestorePausedText.Text = "No Files Need Restoring";
                                         InfoText.Text =
                                             "There are currently no protected files, music, videos or photos that need to be restored.";
                                         ViewFilesText.Visibility = Visibility.Collapsed;
                                         ArrowAnimation.Visibility = Visibility.Collapsed;
                                         DestBalloon.Visibility = Visibility.Visible;
                                         SourceBalloon.Visibility = Visibility.Visible;
                                     }
                                     else
                                     {
                                         RestorePausedText.Text = "Your Restore Is Complete";
                                         InfoText.Text =
                                             "The recovery of your backed up files, music, videos and photos is complete. You can access the recovered files by clicking on the link below or by opening the folder that was placed on your desktop.";
                                         ArrowAnimation.Visibility = Visibility.Visible;
                                         ViewFilesText.Visibility = Visibility.Visible;
                                     }

                                     RestorePausedText.Visibility = Visibility.Visible;
                                     InfoText.Visibility = Visibility.Visible;
                                     CancelRestoreButton.Visibility = Visibility.Visible;

                                     // Forces a layout pass at once, so the many visibility
                                     // changes above are measured together before the call
                                     // returns.
                                     UpdateLayout();
                                 });
        }

        private void ShowInProgressUI()
        {
            // Reverses everything ShowBusy, ShowPausedUI and ShowCancelledUI hide, and resets both
            // button labels. That lets it serve as the single return path to the running layout.
            Dispatcher.Invoke(delegate
            {
                ShowNotBusy();
                InfoText.Text = RESTORING_TEXT;
                PauseButtonText.Text = PAUSE_BUTTON_LABEL;
                CancelButtonText.Text = CANCEL_BUTTON_LABEL;
                RestorePausedText.Visibility = Visibility.Collapsed;
                PauseButton.Visibility = Visibility.Visible;
                CancelRestoreButton.Visibility = Visibility.Visible;
                RestorePercentage.Visibility = Visibility.Visible;
                RestoreDetails.Visibility = Visibility.Visible;
                BetweenComputersContainer.Visibility = Visibility.Visible;
                DestBalloon.Visibility = Visibility.Visible;
                SourceBalloon.Visibility = Visibility.Visible;
                FileDetailsPanel.Visibility = Visibility.Visible;
                ArrowAnimation.Visibility = Visibility.Visible;
                ViewFilesText.Visibility = Visibility.Visible;

                EnableControls();
            });
        }

        private void DisableControls()
        {
            // Disables both buttons together, so no pause, resume or cancel click can start while
            // a model call is outstanding.
            Dispatcher.Invoke(delegate
            {
                PauseButton.IsEnabled = false;
                CancelRestoreButton.IsEnabled = false;
            });
        }

        private void EnableControls()
        {
            Dispatcher.Invoke(delegate
            {
                PauseButton.IsEnabled = true;
                CancelRestoreButton.IsEnabled = true;
            });
        }

        private void ShowCancelledUI()
        {
            // The cancel button stays visible as "New Restore". Once the model reports Cancelled,
            // its next click takes the OnNew path instead of prompting again.
            Dispatcher.Invoke(delegate
                                 {
                                     ShowNotBusy();
                                     BetweenComputersContainer.Visibility = Visibility.Collapsed;
                                     PauseButton.Visibility = Visibility.Collapsed;
                                     RestorePausedText.Text = "Your restore has been cancelled.";
                                     RestorePausedText.Visibility = Visibility.Visible;
                                     FileDetailsPanel.Visibility = Visibility.Visible;
                                     ViewFilesText.Visibility = Visibility.Visible;
                                     EnableControls();
                                     CancelRestoreButton.Visibility = Visibility.Visible;
                                     CancelButtonText.Text = "New Restore";
                                     InfoText.Text =
                                         "The recovery of your backed up files, music and videos has been cancelled. You can start a new restore process by clicking \"New Restore\".";
                                 });
        }

        private void ShowIsCancellingUI()
        {
            // Calling the other helpers from inside this delegate is fine: on the UI thread their
            // own Dispatcher.Invoke runs the work directly. Hiding the view-files link stops
            // Explorer from being opened mid-cancel.
            Dispatcher.Invoke(delegate
                                 {
                                     DisableControls();
                                     ShowBusy("Cancelling restore process...");
                                     ViewFilesText.Visibility = Visibility.Collapsed;
                                 });
        }

        private void ShowPausedUI()
        {
            Dispatcher.Invoke(delegate
                                 {
                                     ShowNotBusy();
                                     InfoText.Text = PAUSED_TEXT;
                                     FileDetailsPanel.Visibility = Visibility.Visible;
                                     // The Resume label matches PauseButton_Click, which resumes
                                     // when the state is Paused.
                                     PauseButtonText.Text = RESUME_BUTTON_LABEL;
                                     RestorePausedText.Visibility = Visibility.Visible;
                                     RestorePausedText.Text = "Restore Paused";
                                     PauseButton.Visibility = Visibility.Visible;
                                     CancelRestoreButton.Visibility = Visibility.Visible;
                                     DestBalloon.Visibility = Visibility.Visible;
                                     SourceBalloon.Visibility = Visibility.Visible;
                                     FileDetailsPanel.Visibility = Visibility.Visible;
                                     EnableControls();
                                 });
        }

        /// <summary>
        /// Shown before PauseRestore is queued and again by SetUI for the Pausing state. Buttons
        /// stay disabled until ShowPausedUI enables them.
        /// </summary>
        private void ShowIsPausingUI()
        {
            Dispatcher.Invoke(delegate
                                 {
                                     DisableControls();
                                     ShowBusy("Pausing restore process...");
                                 });
        }

        private void ShowBusy(string details)
        {
            // Besides showing the spinner, this collapses the transfer graphic, status heading and
            // file details. Any helper that leaves the busy state must make the ones it needs
            // visible again.
            Dispatcher.Invoke(delegate
                              {
                                  BusyIndicator.Visibility = Visibility.Visible;
                                  BetweenComputersContainer.Visibility = Visibility.Collapsed;
                                  RestorePausedText.Visibility = Visibility.Collapsed;
                                  FileDetailsPanel.Visibility = Visibility.Collapsed;
                                  BusyDetails.Text = details;
                                  BusyDetails.Visibility = Visibility.Visible;
                              });
        }

        private void ShowNotBusy()
        {
            // BusyDetails is Hidden rather than Collapsed, so its layout space is kept and the
            // content below does not jump when the busy text comes and goes.
            Dispatcher.Invoke(delegate
                              {
                                  BusyIndicator.Visibility = Visibility.Collapsed;
                                  BusyDetails.Visibility = Visibility.Hidden;
                              });
        }
        #endregion

        private void SourceBalloon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opens modally, owned by the window that contains this panel, so it stays above that
            // window and blocks input to it until closed.
            var dialog = new UnrestoredFileDialog
                             {
                                 Owner = ControlHelper.GetParentWindow(this)
                             };
            dialog.ShowDialog();
        }
    }
}
