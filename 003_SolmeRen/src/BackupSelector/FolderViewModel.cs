/*
 * Presents one folder as a node of the backup selection tree and fills in its subfolders in the
 * background. LoadChildren queues a worker that gets the filtered, name-sorted subfolders from
 * GetMergedChildItems. The worker adds them to Children in pages on the owner's dispatcher and
 * stops once CancelLoading sets the shared cancel flag. Include and Exclude write the choice to
 * the data file once, at the node acted on, then push the in-memory change down to the loaded
 * children. OnFileSystemInfoChanged walks the same expanded subtree, reloading this folder's info
 * when the changed path is this folder and recomputing its inclusion flags when the path is at or
 * below it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using SOLROTIA.Common.Threading;
using SOLROTIA.IncludeExclude;
using SOLROTIA.Logging;
using SolmeRen.TreeView;
using SolmeRen.Workers;

namespace SolmeRen.BackupSelector
{
    public class FolderViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Children are added 20 at a time with a 50 ms pause between pages; for 45 subfolders that
        /// gives pages of 20, 20 and 5.
        /// </summary>
        private const int PAGE_SIZE = 20;
        private const int PAGE_WAIT_TIME = 50;
        /// <summary>
        /// Held for the whole of LoadChildrenWorker, so two queued loads of the same node run one
        /// after the other instead of interleaving their Clear and Add calls.
        /// </summary>
        private readonly object _syncroot = new object();
        private int _depth;
        /// <summary>
        /// Set by CancelLoading and read by the worker between pages and inside each dispatched
        /// add; LoadChildren clears it before queuing a new load.
        /// </summary>
        private bool _loadingCancelled;

        #region Constructors

        /// <summary>
        /// The Id joins the parent's Id with this folder's path, so it grows longer at each level;
        /// Equals and GetHashCode rely on it.
        /// </summary>
        public FolderViewModel(
            BackupSelectorTreeView owner,
            FolderInfo folder,
            TreeViewItemViewModel parentFolder)
            : base(owner, parentFolder, parentFolder.Id + folder.FullPath, folder.HasSubfolders, false, true)
        {
            // Depth is one more than the parent's when the parent is a folder, and stays 0 for any
            // other parent item type.
            if (parentFolder is FolderViewModel)
                _depth = ((FolderViewModel)parentFolder).Depth + 1;
            FolderInfo = folder;
            StateChanged += owner.HandleItemStateChanged;
        }

        /// <summary>
        /// Builds a root node whose Id is just the folder path; its stored expanded state is
        /// applied, and then it is expanded regardless.
        /// </summary>
        public FolderViewModel(BackupSelectorTreeView owner, FolderInfo folder)
            : base(owner, null, folder.FullPath, true, false, true)
        {
            _depth = 0;
            FolderInfo = folder;
            StateChanged += owner.HandleItemStateChanged;
            SetExpandedState();
            if (!this.IsExpanded)
                IsExpanded = true;
        }

        #endregion //Constructors

        #region Properties

        public int Depth
        {
            get { return _depth; }
        }

        public FolderInfo FolderInfo { get; protected set; }

        /// <summary>
        /// True when a fresh GetMergedChildItems count equals the number of current Children; each
        /// read rescans the directory, and a lone scan message counts as a child.
        /// </summary>
        public bool IsValid
        {
            get
            {
                IEnumerable<FolderInfo> mergedItems = GetMergedChildItems();
                return (mergedItems.Count() == Children.Count());
            }
        }

        #endregion //Properties

        #region Methods

        public void Include(bool persist)
        {
            // An ineligible folder is left as it is, and so are its children, because the
            // recursion below is never reached.
            if (!FolderInfo.IsEligible)
                return;

            // Only the node acted on persists; the recursive calls pass false, so the data file
            // gets one entry for the whole subtree.
            if (persist)
            {
                string path = FolderInfo.FullPath;
                // A two-character path such as C: gets a trailing backslash so the stored entry
                // names the drive root.
                if (path.Length == 2) path += @"\";
                DataFileHelper.Include(new TargetState(path, FolderInfo.DriveVSN));
            }
            FolderInfo.IsIncluded = true;
            FolderInfo.IsAffected = true;
            FolderInfo.HasExcludedDescendents = false;

            // Only loaded children are walked; collapsed subtrees are not touched here, and their
            // children are created anew by the next load.
            if (IsExpanded)
            {
                foreach (FolderViewModel folderviewmodel in Children.Where(model => model is FolderViewModel))
                    folderviewmodel.Include(false);
            }
            OnPropertyChanged("FolderInfo");
        }

        public void Exclude(bool persist)
        {
            if (persist)
            {
                string path = FolderInfo.FullPath;
                if (path.Length == 2) path += @"\";
                DataFileHelper.Exclude(new TargetState(path, FolderInfo.DriveVSN));
            }
            // Instead of setting flags by hand, the folder info is re-read through
            // BackupSelectorHelper after the exclusion is written.
            FolderInfo = BackupSelectorHelper.GetFolderInfo(FolderInfo.DriveVSN, FolderInfo.FullPath);

            if (IsExpanded)
            {
                foreach (FolderViewModel folderviewmodel in Children.Where(model => model is FolderViewModel))
                    folderviewmodel.Exclude(false);
            }
            OnPropertyChanged("FolderInfo");
        }

        /// <summary>
        /// Every loaded node receives each change, because the call is forwarded down through the
        /// expanded FolderViewModel children.
        /// </summary>
        public void OnFileSystemInfoChanged(object sender, FileSystemInfoEventArgs e)
        {
            // there is no need to react to our own change
            if (sender == this)
                return;

            // if this item is affected by the passed in item, cache some of the original data, re-load item and merge it
            IFileSystemInfo affectedItem = e.FileSystemItem;
            // The compare ignores case, and a change at this path or under it qualifies; a change
            // to C:\Data\Docs, for example, also reaches the C:\Data node.
            if (affectedItem.FullPath.ToLower() == FolderInfo.FullPath.ToLower()
                || affectedItem.FullPath.ToLower().StartsWith(FolderInfo.FullPath.ToLower()))
            {
                if (affectedItem.FullPath.ToLower() == FolderInfo.FullPath.ToLower())
                {
                    // The current display name is carried over onto the reloaded info.
                    string originalName = FolderInfo.Name;
                    FolderInfo = BackupSelectorHelper.GetFolderInfo(FolderInfo.DriveVSN, affectedItem.FullPath);
                    FolderInfo.Name = originalName;

                    if (IsExpanded)
                        LoadChildren();
                }

                // update IsAffected, HasExcludedDescendents
                var stateHelper = new InclusionStateHelper(FolderInfo.DriveVSN);
                // An included folder is always marked affected, and an excluded one counts as
                // affected only if a descendant is explicitly included. Excluded descendants are
                // tracked only for included folders.
                FolderInfo.IsAffected = FolderInfo.IsIncluded ? true : stateHelper.HasExplicitlyIncludedDescendent(FolderInfo.FullPath);
                FolderInfo.HasExcludedDescendents = FolderInfo.IsIncluded ? stateHelper.HasExplicitlyExcludedDescendent(FolderInfo.FullPath) : false;

                OnPropertyChanged("FolderInfo");
            }

            // pass the change on to the children if we are expanded
            if (IsExpanded)
            {
                foreach (var treeviewmodel in Children)
                {
                    if (treeviewmodel is FolderViewModel)
                        ((FolderViewModel)treeviewmodel).OnFileSystemInfoChanged(sender, e);
                }
            }
        }

        public override void LoadChildren()
        {
        // The flag is reset before queuing so that an earlier cancel does not stop the new load;
        // the worker then runs on the thread pool.
        _loadingCancelled = false;
            ThreadPoolWrapper.QueueWithCatch(LoadChildrenWorker);
        }

        public override void CancelLoading()
        {
            // The flag stops this node's worker at its next check, the recursion cancels every
            // child's load as well, and the node shows idle at once.
            _loadingCancelled = true;

            foreach (TreeViewItemViewModel treeviewmodel in Children)
                treeviewmodel.CancelLoading();

            State = TreeViewItemState.Idle;
        }

        /// <summary>
        /// Runs on a pool thread and touches Children only through Owner.Dispatcher.Invoke, which
        /// blocks until the UI thread has run each delegate.
        /// </summary>
        private void LoadChildrenWorker()
        {
            lock (_syncroot)
            {
                Owner.Dispatcher.Invoke(
                delegate
                {
                    State = TreeViewItemState.Busy;
                    Children.Clear();
                });

                try
                {
                    // While the backup scanner still has this included folder queued, a single
                    // message child is shown instead of subfolders; the finally block still
                    // returns the node to Idle.
                    if (FolderInfo.IsIncluded && BackupFileScanner.Instance.IsInQueue(FolderInfo.FullPath))
                    {
                        Owner.Dispatcher.Invoke(
                        delegate 
                        {
                            Children.Add(new MessageViewModel((BackupSelectorTreeView)Owner, this, "Scan in progress..."));
                        });

                        return;
                    }

                    // The list is built once, but the deferred OrderBy re-sorts it for Count and
                    // for every Skip/Take page.
                    IEnumerable<FolderInfo> mergedItems = GetMergedChildItems();
                    IsLoading = true;
                    int startIndex = 0;
                    int loadedItems = 0;
                    long totalCount = mergedItems.Count();

                    Owner.Dispatcher.Invoke(
                    delegate
                    {
                        Children.Clear();
                    });

                    while (loadedItems < totalCount && !_loadingCancelled)
                    {
                        // Pages are taken by position in the sorted sequence; loadedItems and
                        // startIndex advance by 20, or by the remainder on the last page.
                        IEnumerable<FolderInfo> folders = mergedItems.Skip(startIndex).Take(PAGE_SIZE);

                        loadedItems += folders.Count();
                        startIndex += folders.Count();

                        // update UI
                        foreach (FolderInfo item in folders)
                        {
                            Action action = null;
                            // Invoke is synchronous, so when the delegate runs, loadedItems
                            // already counts this page; each item of the last page marks the node
                            // Idle.
                            Owner.Dispatcher.Invoke(action = () =>
                            {
                                if (!_loadingCancelled)
                                {
                                    // the item's parent folder is passed in to avoid a recursive loop that 
                                    // would otherwise occur when the child creates its view model items
                                    FolderViewModel folder = new FolderViewModel((BackupSelectorTreeView)Owner, item, this);
                                    lock (Children)
                                    {
                                        // Equals compares Ids, so an item whose Id matches an
                                        // existing child is not added a second time.
                                        if (!Children.Contains(folder))
                                        {
                                            Children.Add(folder);
                                            folder.SetExpandedState();
                                        }
                                    }

                                    if (loadedItems >= totalCount)
                                        State = TreeViewItemState.Idle;
                                }
                                else
                                    State = TreeViewItemState.Idle;
                            });
                        }
                        Thread.Sleep(PAGE_WAIT_TIME);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown, and the finally block still resets
                    // IsLoading and State.
                    LANVADEXLogger.Error(LogKey.UI, "Error loading FileView folder items: " + ex.Message, ex);
                }
                finally
                {
                    IsLoading = false;
                    State = TreeViewItemState.Idle;
                }
            }
        }

        /// <summary>
        /// Returns the subfolders to show under the owner's four visibility switches, sorted by
        /// name; with all four off it returns an empty list without reading the disk.
        /// </summary>
        private IEnumerable<FolderInfo> GetMergedChildItems()
        {
            var selector = (BackupSelectorTreeView)Owner;
            bool showUnprotected = selector.ShowUnprotected;
            bool showUnprotectable = selector.ShowUnprotectable;
            bool showProtected = selector.ShowProtected;
            bool showExcluded = selector.ShowExcluded;

            // if all folder types are hidden...
            if (!showUnprotected && !showUnprotectable && !showProtected && !showExcluded)
                return new List<FolderInfo>();

            var stateHelper = new InclusionStateHelper(FolderInfo.DriveVSN);
            // A bare drive such as C: becomes C:\ so that DirectoryInfo lists the drive root.
            string itemFolder = (FolderInfo.FullPath.Length == 2) ? FolderInfo.FullPath + @"\" : FolderInfo.FullPath;
            var directoryInfo = new DirectoryInfo(itemFolder);
            var list = new List<IFileSystemInfo>();

            if (directoryInfo.Exists)
            {
                // Folders with the System attribute are skipped; if the directory is missing the
                // list starts empty, but the include-file step can still add entries.
                var directories = directoryInfo.GetDirectories().Where(dir => (dir.Attributes & FileAttributes.System) != FileAttributes.System);

                foreach (DirectoryInfo directory in directories)
                {
                    FolderInfo fi = BackupSelectorHelper.GetFolderInfo(FolderInfo.DriveVSN, directory.FullName, stateHelper);
                    if (fi.IsEligible)
                        list.Add(fi);
                }
            }

            // When excluded folders are hidden, include-file children that are missing on disk are
            // added first, then every child listed in the exclude file is removed.
            if (!showExcluded)
            {
                // add children from include file (if they don't exist in the directory list) so they can be removed in next two steps
                BackupSelectorHelper.AddChildItemsInIncludeFile(stateHelper, list, FolderInfo.FullPath);
                // remove all folders from the list that are included in the exclude file
                BackupSelectorHelper.RemoveChildItemsInExcludeFile(stateHelper, list, FolderInfo.FullPath);
            }

            // remove unprotected folders from list
            if (!showUnprotected)
                BackupSelectorHelper.RemoveUnprotectedItems(list);

            // remove unprotectable folders from list
            if (!showUnprotectable)
                BackupSelectorHelper.RemoveUnprotectableItems(list);

            // remove protected item from list
            if (!showProtected)
                BackupSelectorHelper.RemoveProtectedItems(list);

            // Empty items are removed only when protected and unprotected folders are both shown
            // and excluded ones are hidden.
            if (showProtected)
            {
                if (showUnprotected && !showExcluded)
                    BackupSelectorHelper.RemoveEmptyItems(list);
            }

            return list.Select(item => item as FolderInfo).OrderBy(item => item.Name);
        }

        #endregion //Methods

        #region Overrides

        /// <summary>
        /// Two nodes are equal when their Ids match; LoadChildrenWorker's duplicate check depends
        /// on this.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is FolderViewModel))
                return false;

            return Id.Equals(((FolderViewModel)obj).Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        #endregion //Overrides
    }
}
