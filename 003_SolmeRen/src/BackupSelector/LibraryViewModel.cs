/*
 * Represents one shell library in the backup selector tree, with the library's folders as its
 * children. The constructor records the library's folder paths and display names. LoadChildren
 * starts LoadChildrenWorker on the thread pool. The worker builds a filtered, name-sorted list of
 * FolderInfo items in GetMergedChildItems and adds them to Children in pages through the
 * dispatcher. CancelLoading sets a flag that the paging loop and each queued add check. Include,
 * Exclude and OnFileSystemInfoChanged refresh LibraryInfo, raise a property change, and pass the
 * change on to the folder children when the node is expanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using SOLROTIA.Common.Threading;
using SOLROTIA.IncludeExclude;
using SOLROTIA.Logging;
using SolmeRen.TreeView;
using Microsoft.WindowsAPICodePack.Shell;

namespace SolmeRen.BackupSelector
{
	public class LibraryViewModel : TreeViewItemViewModel
	{
		/// <summary>
		/// Items are added in batches of this size, with a pause of PAGE_WAIT_TIME between batches.
		/// </summary>
		private const int PAGE_SIZE = 20;
		private const int PAGE_WAIT_TIME = 50; // in milliseconds
		/// <summary>
		/// Serializes workers, so two LoadChildren calls never fill Children at the same time.
		/// </summary>
		private readonly object _syncroot = new object();
		private bool _loadingCancelled = false;
		/// <summary>
		/// Maps each folder path in the library to the name the library shows for it; filled once
		/// in the constructor.
		/// </summary>
		private readonly Dictionary<string, string> _includedFolders = new Dictionary<string, string>();

		public LibraryViewModel(BackupSelectorTreeView owner, LibraryInfo library, TreeViewItemViewModel parentFolder) 
			: base(owner, parentFolder, "Libraries\\" + library.Name, library.Count > 0, false, true)
		{
			this.LibraryInfo = library;
			using (ShellLibrary sLibrary = ShellLibrary.Load(library.Name, true))
			{
				foreach (var folder in sLibrary)
				{
					// Dictionary.Add throws if the library lists the same path twice.
					_includedFolders.Add(folder.Path, folder.Name);
				}
			}
		}

		public LibraryInfo LibraryInfo { get; private set; }

		public override void LoadChildren()
		{
			// The flag is reset before queuing, so an earlier cancel does not stop this load.
			_loadingCancelled = false;
			ThreadPoolWrapper.QueueWithCatch(this.LoadChildrenWorker);
		}

		public override void CancelLoading()
		{
			// Cancellation is passed down to the children before this node returns to Idle.
			_loadingCancelled = true;
			foreach (var item in this.Children)
			{
				item.CancelLoading();
			}

			this.State = TreeViewItemState.Idle;
		}

		private void LoadChildrenWorker()
		{
			lock (_syncroot)
			{
				this.Owner.Dispatcher.Invoke(new ThreadStart(() =>
				{
					this.State = TreeViewItemState.Busy;
					this.Children.Clear();
				}));
				
				try
				{
					var allNewChildren = GetMergedChildItems();

					this.IsLoading = true;
					int skip = 0;

					int loadedItems = 0;
					long totalCount = allNewChildren.Count();
					this.Owner.Dispatcher.Invoke(new ThreadStart(() => this.Children.Clear()));

					while (loadedItems < totalCount && !_loadingCancelled)
					{
						// Example: 45 items give pages of 20, 20 and 5, so loadedItems runs 20,
						// 40, 45.
						var newChildren = allNewChildren.Skip(skip).Take(PAGE_SIZE);

						loadedItems += newChildren.Count();

						foreach (FolderInfo item in newChildren)
						{
							// At SystemIdle priority, each add waits until the UI has nothing else
							// to do; Invoke blocks the worker until the add finishes.
							this.Owner.Dispatcher.Invoke(DispatcherPriority.SystemIdle,
								new ThreadStart(() =>
								{
									if (!_loadingCancelled)
									{
										TreeViewItemViewModel ti = new FolderViewModel((BackupSelectorTreeView)this.Owner, item, this);
										this.Children.Add(ti);
										ti.SetExpandedState();

										// Only the adds in the last page see loadedItems reach
										// totalCount, and those set the node back to Idle.
										if (loadedItems >= totalCount)
										{
											this.State = TreeViewItemState.Idle;
										}
									}
									else
									{
										this.State = TreeViewItemState.Idle;	
									}
								})
								);
							
						}
						skip += PAGE_SIZE;

						Thread.Sleep(PAGE_WAIT_TIME);
					}
				}
				catch (Exception ex)
				{
					LANVADEXLogger.Error(LogKey.GENERAL_ERROR, "Error loading FileView folder items: " + ex.Message, ex);
				}
				finally
				{
					this.IsLoading = false;
					// The finally block resets the busy state even when loading fails partway
					// through.
					this.State = TreeViewItemState.Idle;
				}
			}
		}

		private IEnumerable<FolderInfo> GetMergedChildItems()
		{
			bool showUnprotected = ((BackupSelectorTreeView)this.Owner).ShowUnprotected;
			bool showUnprotectable = ((BackupSelectorTreeView)this.Owner).ShowUnprotectable;
			bool showProtected = ((BackupSelectorTreeView)this.Owner).ShowProtected;
			bool showExcluded = ((BackupSelectorTreeView)this.Owner).ShowExcluded;

			var newChildren = new List<IFileSystemInfo>();

			foreach(var folder in _includedFolders.Keys)
			{
				// The first two characters of a path are its drive, for example "C:" from
				// "C:\Users".
				string drive = folder.Substring(0, 2);
				InclusionStateHelper helper = GetInclusionHelper(drive);
				FolderInfo item = BackupSelectorHelper.GetFolderInfo(BackupSelectorHelper.GetDriveVSN(drive), folder, helper);

				if (item.IsEligible)
				{
					// The display name comes from the library, not from the folder on disk.
					item.Name = _includedFolders[folder];  // We need to use the name of the item that was in the Library
					newChildren.Add(item);
					if (!showExcluded)
					{
						// With excluded items hidden, entries from the include file are added
						// under this folder and entries from the exclude file are removed.
						BackupSelectorHelper.AddChildItemsInIncludeFile(helper, newChildren, item.FullPath);
						BackupSelectorHelper.RemoveChildItemsInExcludeFile(helper, newChildren, item.FullPath);
					}
				}
			}


			if (!showUnprotected)
			{
				BackupSelectorHelper.RemoveUnprotectedItems(newChildren);
			}

			if (!showUnprotectable)
			{
				BackupSelectorHelper.RemoveUnprotectableItems(newChildren);
			}

			if (!showProtected)
			{
				BackupSelectorHelper.RemoveProtectedItems(newChildren);
			}

			if (showProtected)
			{
				// Empty items are dropped only when protected and unprotected items are shown but
				// excluded ones are hidden.
				if (showUnprotected && !showExcluded)
				{
					// If they are viewing protected and unprotected but has show excluded turned off, remove any zero size items
					BackupSelectorHelper.RemoveEmptyItems(newChildren);
				}
			}
			
			return from item in newChildren
			       let folder = item as FolderInfo
			       orderby folder.Name
			       select folder;
		}

		public void Include(bool persist)
		{
			if (persist)
			{
				// When persist is true, the inclusion is written through DataFileHelper; cascaded
				// calls pass false so only this node writes.
				DataFileHelper.Include(new LibraryTargetState(this.LibraryInfo.Name));
			}

			this.LibraryInfo.IsIncluded = true;
			this.LibraryInfo.IsAffected = true;
			this.LibraryInfo.HasExcludedDescendents = false;

			if (IsExpanded)
			{
				foreach (FolderViewModel folder in this.Children)
				{
					folder.Include(false);
				}
			}

			OnPropertyChanged("LibraryInfo");
		}

		public void Exclude(bool persist)
		{
			if (persist)
			{
				DataFileHelper.Exclude(new LibraryTargetState(this.LibraryInfo.Name));
			}

			// Exclude reloads LibraryInfo from the helper instead of setting its flags by hand, as
			// Include does.
			this.LibraryInfo = BackupSelectorHelper.GetLibraryInfo(this.LibraryInfo.Name);
			
			if (IsExpanded)
			{
				foreach (FolderViewModel folder in this.Children)
				{
					folder.Exclude(false);
				}
			}

			OnPropertyChanged("LibraryInfo");
		}

		public void OnFileSystemInfoChanged(object sender, FileSystemInfoEventArgs e)
		{
			// This skips events that this node raised itself.
			if (sender == this)
			{
				// If the sender is this object, ignore this event
				return;
			}

			IFileSystemInfo item = e.FileSystemItem;
			
			// Library names are compared case-insensitively through ToLower.
			if (item is LibraryInfo && ((LibraryInfo)item).Name.ToLower() == this.LibraryInfo.Name.ToLower())
			{
				var libInfo = BackupSelectorHelper.GetLibraryInfo(this.LibraryInfo.Name);
				this.LibraryInfo = libInfo;

				if (this.IsExpanded)
				{
					this.LoadChildren();
				}

				OnPropertyChanged("LibraryInfo");
			}
			else
			{
				// If this item is not us, we see if the item is in this library, and only then set the in-processing state
				foreach (string folder in _includedFolders.Keys)
				{
					// A path prefix match counts any item inside one of the library's folders as
					// belonging to this library.
					if (item.FullPath.ToLower() == folder.ToLower() || item.FullPath.ToLower().StartsWith(folder.ToLower()))
					{
						this.LibraryInfo.IsAffected = false;
						this.LibraryInfo.HasExcludedDescendents = false;
						var libInfo = BackupSelectorHelper.GetLibraryInfo(this.LibraryInfo.Name);
						this.LibraryInfo = libInfo;

						OnPropertyChanged("LibraryInfo");
						break;
					}
				}
			}

			// Events are passed to folder children only while they are visible; other child types
			// are skipped.
			if (this.IsExpanded)
			{
				foreach (var folder in this.Children.Where(x => x is FolderViewModel))
				{
					var fvm = (FolderViewModel)folder;
					fvm.OnFileSystemInfoChanged(sender, e);
				}
			}
		}

		private InclusionStateHelper GetInclusionHelper(string drive)
		{
			// A new helper is built for each call, keyed by the drive's volume serial from
			// GetDriveVSN.
			return new InclusionStateHelper(BackupSelectorHelper.GetDriveVSN(drive));
		}
	}
}
