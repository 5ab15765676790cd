/*
 * Builds the "Libraries" root node of the backup selector tree, filling it with one
 * LibraryViewModel per Windows shell library. LoadChildren clears the node and queues
 * LoadLibraryChildren on the thread pool. That worker sorts the libraries by name, checks each
 * against the owner's Show* filters, and adds the ones it keeps to Children through the owner's
 * Dispatcher. OnFileSystemInfoChanged passes change events down to every library child.
 */
using System;
using System.Linq;
using System.Threading;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SolmeRen.TreeView;
using Microsoft.WindowsAPICodePack.Shell;

namespace SolmeRen.BackupSelector
{
	public class LibrariesViewModel : TreeViewItemViewModel
	{
		private const string IDENTIFIER = "16A64AE0-3A7B-4DE1-A99C-8651F2056C70";

		/// <summary>
		/// The node starts expanded, so its libraries load without the user opening it.
		/// </summary>
		public LibrariesViewModel(BackupSelectorTreeView owner) 
			: base(owner, null, IDENTIFIER, true, false, true)
		{
			this.IsExpanded = true;
		}

		public override void LoadChildren()
		{
			this.Children.Clear();
			// Shell enumeration and file counting run off the UI thread; children are added back
			// on the dispatcher.
			ThreadPoolWrapper.QueueWithCatch(this.LoadLibraryChildren);
		}

		private void LoadLibraryChildren()
		{
			// One helper instance is shared by every GetLibraryInfo call in this pass.
			SOLROTIA.IncludeExclude.LibraryInclusionStateHelper helper = new SOLROTIA.IncludeExclude.LibraryInclusionStateHelper();

			foreach (ShellObject libraryFolder in ShellLibrary.LibrariesKnownFolder.OrderBy(x => x.Name))
			{
				try
				{
					LibraryInfo libInfo = BackupSelectorHelper.GetLibraryInfo(libraryFolder.Name, helper);
					BackupSelectorTreeView owner = (BackupSelectorTreeView)Owner;
					// The file counts are only computed when at least one filter is off; with all
					// filters on, every library is shown.
					if (!owner.ShowExcluded || !owner.ShowProtected || !owner.ShowUnprotected)
					{
						using (ShellLibrary library = ShellLibrary.Load(libraryFolder.Name, true))
						{
							int protectedFileCount = BackupSelectorHelper.GetProtectedFileCount(library);
							int unprotectedFileCount = BackupSelectorHelper.GetUnprotectedFileCount(library);
							int totalFileCount = BackupSelectorHelper.GetTotalFileCount(library);

							// Example: 5 protected plus 2 unprotected out of 10 files gives 7 <
							// 10, so some files count as excluded; a library that is not included
							// counts as excluded too.
							bool hasExcludedChild = (protectedFileCount + unprotectedFileCount < totalFileCount || !libInfo.IsIncluded);

							if (!owner.ShowExcluded && totalFileCount == 0)
							{
								continue;
							}
							else if (!owner.ShowProtected && protectedFileCount == totalFileCount)
							{
								// An all-protected library is still shown when excluded items are
								// visible and it has some, so those items stay reachable.
								if (!owner.ShowExcluded || !hasExcludedChild)
								{
									// If we get into this statement, it is correct to continue the loop as we don't want to show the library
									continue;
								}
							}
							else if (!owner.ShowUnprotected && unprotectedFileCount == totalFileCount)
							{
								if(!owner.ShowExcluded || !hasExcludedChild)
								{
									// If we get into this statement, it is correct to continue the loop as we don't want to show the library
									continue;
								}
							}
						}
					}

					// Children is changed only on the owner's Dispatcher thread, never from the
					// worker.
					this.Owner.Dispatcher.Invoke(new ThreadStart(() =>
					{
						LibraryViewModel ti = new LibraryViewModel((BackupSelectorTreeView)this.Owner, libInfo, this);
						this.Children.Add(ti);
						ti.SetExpandedState();
					}));
				}
				catch(Exception ex)
				{
					// A failing library is logged and skipped; the rest of the loop continues.
					LANVADEXLogger.Error(LogKey.GENERAL_ERROR, string.Format("Error loading library {0}: {1}", libraryFolder.Name, ex.Message), ex);
				}
			}
		}

		public void OnFileSystemInfoChanged(object sender, FileSystemInfoEventArgs e)
		{
			foreach (var item in this.Children)
			{
				// The cast assumes every child is a LibraryViewModel, which holds for the children
				// this class adds.
				LibraryViewModel libVM = (LibraryViewModel)item;
				libVM.OnFileSystemInfoChanged(sender, e);
			}
		}
	}
}
