/*
 * Shows a restore wait panel and, on a pool thread, prepares the chosen restore type before moving
 * on. For a partial restore it asks RestoreEngine for the file list and polls until initialization
 * completes, updating a running file count as it goes. It then opens a RestoreFileSelector dialog,
 * and declining stops the engine and marks the spec cancelled. RaiseOnNext is called after the
 * switch for every type, cancelled or not.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SOLROTIA.Common.Threading;
using SOLROTIA.Restore;
using SolmeRen.Controls;
using System.Threading;

namespace SolmeRen.Panels
{
	public partial class RestorePleaseWaitPanel : RestoreWizardPanel
	{
		RestorePanel.RestoreSpec spec;

		public RestorePleaseWaitPanel(RestorePanel.RestoreSpec spec)
		{
			this.spec = spec;
			InitializeComponent();

			ThreadPoolWrapper.QueueWithCatch(delegate
			{
				switch (spec.Type)
				{
					case RestorePanel.RestoreType.Full:
						{
							break;
						}

					case RestorePanel.RestoreType.Partial:
						{
							Action action = null;

							RestoreEngine.Instance.GetFilesForPartialRestore(spec.SourceMachineStorageID);

							int files = 0, i = 1;
							while (!RestoreEngine.Instance.IsInitializationComplete)
							{
								Thread.Sleep(300);

								// i starts at 1 and the test uses its old value, so every third
								// 300 ms poll, about once a second, refreshes the count.
								if (i++ % 3 == 0)
								{
									// update number of files every second
									if (!RestoreEngine.Instance.IsInitializationComplete)
									{
										int totalFiles = RestoreEngine.Instance.TotalFiles;

										if (totalFiles > files)
										{
											Random rand = new Random();
											while (files < totalFiles)
											{
												// Next(49, 500) yields 49 to 499, so the shown count
												// climbs toward TotalFiles in random steps 59 ms
												// apart and stops exactly at TotalFiles.
												int move = rand.Next(49, 500);
												if (totalFiles - files > move)
													files += move;
												else
													files = totalFiles;

												Dispatcher.Invoke(action = () => FilesReadyMessage.Text = files.ToString() + " files ready for restore.");
												Thread.Sleep(59);
											}
										}
									}
								}
							}

							Dispatcher.Invoke(action = () =>
							{
								BusyIndicator.Visibility = Visibility.Hidden;
								UserMessage.Text = "Select the files you want to restore.";
								FilesReadyMessage.Text = RestoreEngine.Instance.TotalFiles + " files ready for restore.";
							});

							RestoreFileSelector restorefileselector = new RestoreFileSelector();
							restorefileselector.ShowDialog();
							if (restorefileselector.ContinueOn)
								Dispatcher.Invoke(action = () =>
								{
									UserMessage.Text = "Starting your restore.";
									BusyIndicator.Visibility = Visibility.Visible;
								});
							else
							{
								RestoreEngine.Instance.Stop();
								spec.Canceled = true;
							}
							break;
						}

					default:
						{
							break;
						}
				}

				RaiseOnNext();
			});
		}
	}
}
