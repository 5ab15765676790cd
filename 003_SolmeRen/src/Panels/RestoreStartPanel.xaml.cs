/*
 * Runs the first panel of the restore wizard. Pressing Next refreshes the account status on a
 * thread-pool thread, then, back on the UI thread through Dispatcher.Invoke, either moves the
 * wizard on or shows status messages. On load it scans every logical drive for a "Lifeboat
 * Restore" folder that has subfolders and keeps the one whose newest subfolder was created latest.
 * That path, held in _restoreFolder, is read later when the previous-restores link opens it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SolmeRen.Controls;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer;
using SOLROTIA.Logging;

namespace SolmeRen.Panels
{
    public partial class RestoreStartPanel : RestoreWizardPanel
    {
        private const string
			URL_JOIN = "http://www.backupservice.example/subscription.aspx";

        /// <summary>
        /// Null when no earlier restore was found; otherwise a drive-rooted path ending in a
        /// backslash.
        /// </summary>
        private string _restoreFolder;
        

        public RestoreStartPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// if "next" is clicked
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Next stays disabled with a wait cursor until the background check decides; only the
            // failure path turns them back.
            NextButton.IsEnabled = false;
            Cursor = Cursors.Wait;

			// The status refresh runs off the UI thread, so every control change inside it is
			// marshalled back with Dispatcher.Invoke.
			ThreadPoolWrapper.QueueWithCatch(() =>
			                                 	{
													// make sure we have the latest copy
			                                 		try
			                                 		{
			                                 			AccountStatusCache.ForceStatusUpdate();
			                                 		}
			                                 		catch (Exception x)
			                                 		{
			                                 			LANVADEXLogger.Error(LogKey.DLApp, "Error updating account status: " + x.Message, x);
			                                 			// status could not be read - show it as unavailable and let the user try again
			                                 			Dispatcher.Invoke(new ThreadStart(() =>
			                                 			                                  	{
			                                 			                                  		AccountStatusActive.Visibility =
			                                 			                                  			Visibility.Hidden;
			                                 			                                  		AccountStatusInfo.Visibility =
			                                 			                                  			Visibility.Visible;
			                                 			                                  		AccountStatusInactive.Visibility =
			                                 			                                  			Visibility.Hidden;
			                                 			                                  		AccountStatusUnavailable.Visibility =
			                                 			                                  			Visibility.Visible;
			                                 			                                  		NextButton.IsEnabled = true;
			                                 			                                  		Cursor = Cursors.Arrow;
			                                 			                                  	}
			                                 			                                  ));
			                                 			// Returning here means the restore rule never runs
			                                 			// on a status that failed to refresh.
			                                 			return;
			                                 		}

													// is this account allowed to restore?
			                                 		if (!AccountStatusRuleEngine.AllowRestore(AccountStatusCache.CachedStatus))
			                                 		{
															// The Next button is hidden rather than re-enabled,
															// so the user cannot retry from this panel; only the
															// cursor is restored.
															Dispatcher.Invoke(new ThreadStart(() =>
															                                  	{			// account is disabled - show error and stay on this panel
															                                  		AccountStatusActive.Visibility =
															                                  			Visibility.Hidden;
															                                  		AccountStatusInfo.Visibility =
															                                  			Visibility.Visible;
															                                  		AccountStatusUnavailable.Visibility =
															                                  			Visibility.Hidden;
															                                  		AccountStatusInactive.Visibility =
															                                  			Visibility.Visible;

															                                  		NextButton.Visibility = 
																										Visibility.Hidden;
															                                  		Cursor = Cursors.Arrow;
															                                  	}
												                    			));
			                                 		}
			                                 		else
			                                 		{
											            // The button stays disabled and the cursor stays
											            // busy; the wizard handles leaving this panel.
											            Dispatcher.Invoke(new ThreadStart(() => RaiseOnNext()));
			                                 		}
			                                 	});
        }

    	/// <summary>
        /// user asked to join
        /// </summary>
        private void JoinLink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the fixed subscription page in URL_JOIN.
            ControlHelper.LaunchLink(URL_JOIN);
        }

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            CheckForPastRestores();
        }

        private void CheckForPastRestores()
        {
            // Logical drives come back as strings such as "C:\"; keeping the first two characters
            // gives "C:", so the appended path becomes "C:\Lifeboat Restore\".
            var drives = from drive in Environment.GetLogicalDrives() select drive.Substring(0, 2);
            // Cleared so a repeated load does not keep a result from an earlier scan.
            _restoreFolder = null;

            var list = new List<string>();
            // look at each drive for a restore dir
            foreach (var folder in drives.Select(drive => drive + "\\Lifeboat Restore\\"))
            {
                // A restore folder with no subfolders does not count as a past restore.
                if (Directory.Exists(folder) && Directory.GetDirectories(folder).Count() > 0)
                {
                    list.Add(folder);
                }

                // check what we have...
                if (list.Count != 0)
                {
                    // more than one previous restore...
                    if (list.Count > 1)
                    {
                        // Starting at the calendar's minimum means any real creation time compares
                        // later.
                        var latestDate = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;

                        // find the latest restore
                        foreach (var dir in list)
                        {
                            // This is the creation time of the newest subfolder in this candidate
                            // folder.
                            var d =
                            Directory
                            .GetDirectories(dir)
                            .Select(dir1 => Directory.GetCreationTime(dir1))
                            .OrderByDescending(dir1 => dir1).First();

                            // CompareTo returns 1 only when d is strictly later, so on a tie the
                            // folder listed first is kept. For example, if the newest subfolder on
                            // D: is two days old and the one on E: is one day old, E: wins.
                            if (d.CompareTo(latestDate) == 1)
                            {
                                latestDate = d;
                                _restoreFolder = dir;
                            }
                        }
                    }
                    else
                    {
                        // With one candidate, it is taken without comparing dates. This choice is
                        // recomputed after each drive, so the pass after the last drive decides.
                        _restoreFolder = list.First();
                    }
                }
            }

            // The link text appears only when a previous restore folder was chosen.
            if (_restoreFolder != null)
            {
                PreviousRestoresText.Visibility = Visibility.Visible;
            }
        }

        private void PreviousRestoresLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starting a process with a folder path makes the shell open it. A failure is only
                // logged, and the panel stays as it is.
                System.Diagnostics.Process.Start(_restoreFolder);
            }
            catch (Exception x)
            {
                LANVADEXLogger.Error(LogKey.DLApp, "Error opening restore folder: " + x.Message, x);
            }
        }
    }
}
