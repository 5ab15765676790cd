/*
 * Shows the contents of one selected folder or one shell library in a sortable ListView and lets
 * the user include or exclude items from backup with checkboxes. Selecting a folder or library
 * clears the list and builds the new items on a thread-pool thread, then hands them back to the UI
 * thread. There the list is only filled if the same selection is still current, and then it is
 * re-sorted. Checkbox clicks write the include or exclude state and raise FileSystemInfoChanged.
 * Change events from elsewhere reload the list when they touch the selected folder, its ancestors,
 * its descendants or the selected library.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SOLROTIA.Common.DataTypes;
using FileExplorerDataModel = SOLROTIA.Common.DataTypes.FileExplorerDataModel;
using SOLROTIA.Common.Threading;
using SOLROTIA.IncludeExclude;
using SolmeRen.Utils;
using Microsoft.WindowsAPICodePack.Shell;
using SolmeRen.Workers;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// Interaction logic for FolderContentList.xaml
    /// </summary>
    public partial class FolderContentList : UserControl
    {
        /// <summary>
        /// Orders list rows for the ListCollectionView by the column whose header was last clicked.
        /// A folder always sorts before a file in ascending order and after it in descending order,
        /// because the -1 or 1 is multiplied by the direction like any other result.
        /// </summary>
        private class CustomSorter : IComparer
        {
            /// <summary>
            /// Identifies the sort key through its header's Name, so the header must be a
            /// GridViewColumnHeader named NameHeader, ModifiedHeader, SizeHeader, CheckboxHeader or
            /// IconHeader.
            /// </summary>
            private GridViewColumn _column;
            private SortDirection _sortDirection;

            public CustomSorter(GridViewColumn column, SortDirection sortDirection)
            {
                _column = column;
                _sortDirection = sortDirection;
            }

            #region IComparer Members

            public int Compare(object x, object y)
            {
                IFileSystemInfo info1 = (IFileSystemInfo)x;
                IFileSystemInfo info2 = (IFileSystemInfo)y;

                String header = ((GridViewColumnHeader)_column.Header).Name;

                // Any header name not matched below leaves 1, which is then flipped by the
                // direction.
                int sortResult = 1;

                if (info1 is FolderInfo && info2 is FileInfo)
                {
                    sortResult = -1;
                }
                else if (info2 is FolderInfo && info1 is FileInfo)
                {
                    sortResult = 1;
                }
                else if (header == "NameHeader")
                {
                    // Lower-cases both names so the order ignores case, for example "apple" before
                    // "Banana".
                    sortResult = String.Compare(info1.Name.ToLower(), info2.Name.ToLower());
                }
                else if (header == "ModifiedHeader")
                {
                    sortResult = DateTime.Compare(info1.ModifiedDate, info2.ModifiedDate);
                }
                else if (header == "SizeHeader")
                {
                    if (info1.Size > info2.Size)
                    {
                        sortResult = 1;
                    }
                    else if (info2.Size > info1.Size)
                    {
                        sortResult = -1;
                    }
                    else
                    {
                        sortResult = 0;
                    }
                }
                else if (header == "CheckboxHeader")
                {
                    // Arguments are swapped, so with ascending order included items come first: x
                    // "True", y "False" gives Compare("False", "True") < 0, which puts x first.
                    sortResult = String.Compare(info2.IsIncluded.ToString(), info1.IsIncluded.ToString());
                }
                else if (header == "IconHeader")
                {
                    if (info1 is FolderInfo)
                    {
                        // Folders are keyed by included then eligible, for example "TrueFalse";
                        // the swapped arguments again put "True" prefixes first when ascending.
                        sortResult = String.Compare(info2.IsIncluded.ToString() + info2.IsEligible.ToString(), info1.IsIncluded.ToString() + info1.IsEligible.ToString());
                    }
                    else
                    {
                        // Folder-versus-file pairs were already settled above, so here both items
                        // are cast to FileInfo, whose IsProtected flag replaces eligibility in the
                        // key.
                        FileInfo fileInfo1 = (FileInfo)info1;
                        FileInfo fileInfo2 = (FileInfo)info2;

                        sortResult = String.Compare(fileInfo2.IsIncluded.ToString() + (fileInfo2).IsProtected.ToString(), fileInfo1.IsIncluded.ToString() + fileInfo1.IsProtected.ToString());
                    }
                }

                return sortResult * (int)_sortDirection;
            }

            #endregion
        }

        /// <summary>
        /// Stays null until the first folder or library is selected, which sets it to NameColumn
        /// with the up arrow.
        /// </summary>
        private GridViewColumn _sortColumn = null;
        /// <summary>
        /// At most one of these two is non-null, because each selection method clears the other;
        /// Refresh uses whichever is set.
        /// </summary>
        private FolderInfo _selectedFolder;
        private LibraryInfo _selectedLibrary;

        /// <summary>
        /// The values are +1 and -1 so they can multiply a comparison result, and negating one
        /// gives the other.
        /// </summary>
        private enum SortDirection
        {
            Ascending = 1,
            Descending = -1,
        }

        /// <summary>
        /// FolderContents is created before InitializeComponent so that the XAML bindings against
        /// this control, which is its own DataContext, find the collection when they are first
        /// evaluated.
        /// </summary>
        public FolderContentList()
        {
            FolderContents = new ObservableCollection<IFileSystemInfo>();
            DataContext = this;

            InitializeComponent();
        }

        #region events

        /// <summary>
        /// Raised by Checkbox_Click with this control as sender; ItemSelected is raised on every
        /// non-null ListView selection.
        /// </summary>
        public event EventHandler<FileSystemInfoEventArgs> FileSystemInfoChanged;
        public event EventHandler<FileSystemInfoEventArgs> ItemSelected;

        #endregion

        public ObservableCollection<IFileSystemInfo> FolderContents
        {
            get;
            private set;
        }

        /// <summary>
        /// All four filters start true, so everything is shown until Refresh is called with other
        /// flags.
        /// </summary>
        private bool _showProtected = true;
        private bool _showUnprotected = true;
        private bool _showUnprotectable = true;
        private bool _showExcluded = true;
        private SortDirection _sortDirection = SortDirection.Ascending;

        /// <summary>
        /// Navigating here leaves the old items visible only until the Clear below; the new items
        /// arrive later from the worker.
        /// </summary>
        public void OnFolderSelected(FolderInfo folder)
        {
            _selectedLibrary = null;
            _selectedFolder = folder;

            if (_selectedFolder.IsIncluded) //if this folder has been included
            {
                // An included folder that is still queued for scanning shows the scanning message
                // in place of the list, and nothing is loaded.
                if (BackupFileScanner.Instance.IsInQueue(_selectedFolder.FullPath)) //if the folder is in the scan queue
                {
                    ListView.Visibility = Visibility.Collapsed;
                    ScanningMessage.Visibility = Visibility.Visible;
                    return;
                }
            }

            ScanningMessage.Visibility = Visibility.Collapsed;
            ListView.Visibility = Visibility.Visible;

            // if this is the first time that the FolderContentsList has had a folder selected
            if (_sortColumn == null)
            {
                _sortColumn = NameColumn;
                Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                {
                    _sortColumn.HeaderTemplate = this.FindResource("HeaderTemplateArrowUp") as DataTemplate;
                }));
            }

            FolderContents.Clear();
            this.Cursor = Cursors.Wait;

            // The directory read and database query run off the UI thread; the wait cursor set
            // above is reset only in the dispatcher callback below.
            ThreadPoolWrapper.QueueWithCatch(() =>
            {
                // The path is captured so the callback can tell whether the user moved to another
                // folder while this load ran.
                string contextFolder = _selectedFolder.FullPath;
                IEnumerable<IFileSystemInfo> contents = GetMergedChildItems(_selectedFolder, true, true);

                Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                {
                    //if the folder displayed in this view has not changed
                    if (_selectedFolder != null && contextFolder == _selectedFolder.FullPath)
                    {
                        FolderContents.Clear();

                        foreach (IFileSystemInfo item in contents)
                        {
                            FolderContents.Add(item);
                        }
                    }

                    // Sort runs even when results were dropped, and it reapplies the current
                    // column and direction to the freshly filled list.
                    Sort();
                    this.Cursor = Cursors.Arrow;
                }));
            });
        }

        /// <summary>
        /// Fills the list with the folders of a Windows shell library, each shown under the shell's
        /// display name.
        /// </summary>
        public void OnLibrarySelected(LibraryInfo library)
        {
            _selectedFolder = null;
            _selectedLibrary = library;
            ScanningMessage.Visibility = Visibility.Collapsed;
            ListView.Visibility = Visibility.Visible;

            // if this is the first time that the FolderContentsList has had a folder selected
            if (_sortColumn == null)
            {
                _sortColumn = NameColumn;
                Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                {
                    _sortColumn.HeaderTemplate = this.FindResource("HeaderTemplateArrowUp") as DataTemplate;
                }));
            }

            FolderContents.Clear();
            this.Cursor = Cursors.Wait;

            ThreadPoolWrapper.QueueWithCatch(() =>
            {
                // The selection may already have moved to a folder, which sets _selectedLibrary to
                // null, before this worker starts or after the shell library is read.
                if (_selectedLibrary == null)
                {
                    return;
                }

                List<IFileSystemInfo> contents = new List<IFileSystemInfo>();
                using (ShellLibrary library2 = ShellLibrary.Load(_selectedLibrary.Name, true))
                {
                    foreach (ShellFileSystemFolder shellFolder in library2)
                    {
                        // The first two characters of the path, such as "C:", give the drive whose
                        // volume serial number keys the inclusion data.
                        FolderInfo folder = BackupSelectorHelper.GetFolderInfo(DriveUtil.GetDriveVSN(shellFolder.Path.Substring(0, 2)), shellFolder.Path);
                        folder.Name = shellFolder.Name;
                        // A library location that no longer exists on disk is still listed, only
                        // without a modified date.
                        if (System.IO.Directory.Exists(shellFolder.Path))
                        {
                            folder.ModifiedDate = new System.IO.DirectoryInfo(shellFolder.Path).LastWriteTime;
                        }
                        contents.Add(folder);
                    }
                }

                if (_selectedLibrary == null)
                {
                    return;
                }

                string contextFolder = _selectedLibrary.FullPath;

                Dispatcher.Invoke(new System.Threading.ThreadStart(() =>
                {
                    //if the folder displayed in this view has not changed
                    if (_selectedLibrary != null && contextFolder == _selectedLibrary.FullPath)
                    {
                        FolderContents.Clear();

                        foreach (IFileSystemInfo item in contents)
                        {
                            FolderContents.Add(item);
                        }
                    }

                    Sort();
                    this.Cursor = Cursors.Arrow;
                }));
            });
        }

        /// <summary>
        /// Walks the tree below path depth-first, skipping directories with the System attribute.
        /// For each subfolder it appends that folder's filtered, merged children and then recurses
        /// into it, so a folder's own items precede those of its subfolders.
        /// </summary>
        private void AddSubfolderContents(string path, List<IFileSystemInfo> items, bool includeFolders, bool includeFiles)
        {
            string vsn = DriveUtil.GetDriveVSN(path.Substring(0, 2));
            InclusionStateHelper dataFile = new InclusionStateHelper(vsn);

            DirectoryInfo rootDirectory = new DirectoryInfo(path);
            if (rootDirectory.Exists)
            {
                var folderInfoList = rootDirectory.GetDirectories().Where(dir => ((dir.Attributes & FileAttributes.System) != FileAttributes.System));
                foreach (DirectoryInfo folderInfo in folderInfoList)
                {
                    FolderInfo currentFolder = BackupSelectorHelper.GetFolderInfo(vsn, folderInfo.FullName, dataFile);
                    items.AddRange(GetMergedChildItems(currentFolder, includeFolders, includeFiles));
                    AddSubfolderContents(folderInfo.FullName, items, includeFolders, includeFiles);
                }
            }
        }

        /// <summary>
        /// Raised when any file is added, removed, or changes counts.
        /// </summary>
        public void OnFileSystemInfoChanged(object sender, FileSystemInfoEventArgs e)
        {
            //if no evidence that we're displaying the current sync set, exit
            if (sender == this || (_selectedFolder == null && _selectedLibrary == null))
            {
                return;
            }

            if (e.FileSystemItem is LibraryInfo)
            {
                OnLibraryChanged((LibraryInfo)e.FileSystemItem);
                return;
            }

            if (_selectedFolder == null)
            {
                return;
            }

            // The helper is built from the selected folder's drive serial number.
            InclusionStateHelper inclusionStateHelper = new InclusionStateHelper(_selectedFolder.DriveVSN);

            IFileSystemInfo item = e.FileSystemItem;

            // this could have been triggered by a subfolder or selected file being included or excluded.
            if (sender == this)
            {
                //show the selected states going up to the parents in the tree
                foreach (IFileSystemInfo info in FolderContents.Where(fc => fc is FolderInfo))
                {
                    // Marks a listed folder as affected when it is now included or has an
                    // explicitly included descendant.
                    if (((FolderInfo)info).FullPath == item.FullPath)
                    {
                        ((FolderInfo)info).IsAffected = item.IsIncluded || inclusionStateHelper.HasExplicitlyIncludedDescendent(item.FullPath);
                    }
                }
            }
            // this could have been triggered by a folder being excluded or by any folder within a library sync set being included or excluded
            else
            {
                // Compares case-insensitively and appends a backslash so that a change to C:\Foo
                // refreshes C:\Foo\Bar but not C:\Foobar; this branch covers the selected folder
                // itself or any ancestor.
                if (_selectedFolder.FullPath.ToLower() == item.FullPath.ToLower() || _selectedFolder.FullPath.ToLower().StartsWith(item.FullPath.ToLower() + "\\"))
                {
                    Refresh();
                }
                else if (item is FolderInfo)
                {
                    FolderInfo folder = (FolderInfo)item;
                    // A folder changed below the selected one, for example C:\Foo\Bar\Baz while
                    // C:\Foo is shown, also triggers a reload.
                    if (folder.FullPath.ToLower().StartsWith(_selectedFolder.FullPath.ToLower() + "\\"))
                    {
                        Refresh();
                    }
                }
            }
        }

        public void Refresh()
        {
            Refresh(_showProtected, _showUnprotected, _showUnprotectable, _showExcluded);
        }

        /// <summary>
        /// Stores the filter flags for later loads, then reruns the current selection, which clears
        /// the list and reloads it in the background.
        /// </summary>
        public void Refresh(bool showProtected, bool showUnprotected, bool showUnprotectable, bool showExcluded)
        {
            _showProtected = showProtected;
            _showUnprotected = showUnprotected;
            _showUnprotectable = showUnprotectable;
            _showExcluded = showExcluded;

            if (_selectedFolder != null)
            {
                OnFolderSelected(_selectedFolder);
            }
            else if (_selectedLibrary != null)
            {
                OnLibrarySelected(_selectedLibrary);
            }
        }

        /// <summary>
        /// Builds the rows for one folder: eligible non-system subfolders and filtered non-system
        /// files, then the helper filters, then folders sorted by name followed by files sorted by
        /// name.
        /// </summary>
        private IEnumerable<IFileSystemInfo> GetMergedChildItems(FolderInfo parentFolder, bool includeFolders, bool includeFiles)
        {
            // A bare drive such as "C:" gets a backslash, because "C:" alone names the current
            // directory on that drive, not its root.
            string folderPath = (parentFolder.FullPath.Length == 2) ? (parentFolder.FullPath + @"\") : parentFolder.FullPath;

            //all ChildItems of the selected folderInfo matching the current filter settings
            DirectoryInfo currentDirectory = new DirectoryInfo(folderPath);

            List<IFileSystemInfo> items = new List<IFileSystemInfo>();
            InclusionStateHelper inclusionStateHelper = new InclusionStateHelper(parentFolder.DriveVSN);

            if (currentDirectory.Exists)
            {
                try
                {
                    var folders = currentDirectory.GetDirectories()
                                    .Where(dir => ((dir.Attributes & FileAttributes.System) != FileAttributes.System));

                    if (includeFolders)
                    {
                        foreach (DirectoryInfo subDirectory in folders)
                        {
                            FolderInfo folderInfo = BackupSelectorHelper.GetFolderInfo(parentFolder.DriveVSN, subDirectory.FullName, inclusionStateHelper);
                            folderInfo.ModifiedDate = subDirectory.LastWriteTime;

                            // Subfolders are only listed when eligible; their protection flags are
                            // not checked in this loop.
                            if (folderInfo.IsEligible)
                            {
                                items.Add(folderInfo);
                            }
                        }
                    }

                    if (includeFiles)
                    {
                        var filteredFilesInDir = currentDirectory.GetFiles()
                                        .Where(dir => ((dir.Attributes & FileAttributes.System) != FileAttributes.System));

                        if (filteredFilesInDir.Any())
                        {
                            // Protection state for every file is fetched in one call; each file
                            // then finds its entry by a case-insensitive path match.
                            List<FileExplorerDataModel.FileData> protectedStateList = DatabaseProxy.GetProtectedState(filteredFilesInDir.Select(file => file.FullName));

                            foreach (System.IO.FileInfo file in filteredFilesInDir)
                            {
                                bool isIncluded = inclusionStateHelper.IsIncluded(file.FullName);
                                bool nProtected = false, nUnprotectable = false;

                                FileExplorerDataModel.FileData protectedState = protectedStateList.Where(fd => fd.FullPath.ToLower() == file.FullName.ToLower()).FirstOrDefault();
                                // Only included files take their protection flags; an excluded
                                // file counts as neither protected nor unprotectable.
                                if (isIncluded && protectedState != null)
                                {
                                    nProtected = protectedState.IsProtected;
                                    nUnprotectable = protectedState.IsUnprotectable;
                                }

                                // With _showProtected false, protected files are dropped.
                                if (_showProtected || nProtected == false)
                                {
                                    // With _showUnprotected false, an included file that is
                                    // neither protected nor unprotectable is dropped; for example
                                    // isIncluded true with both flags false fails every term.
                                    if (_showUnprotected || isIncluded == false || nProtected == true || nUnprotectable == true)
                                    {
                                        // With _showUnprotectable false, included unprotectable
                                        // files are dropped; excluded files pass this and the
                                        // previous test.
                                        if (_showUnprotectable || isIncluded == false || nUnprotectable == false)
                                        {
                                            // Empty files and files the inclusion data marks
                                            // ineligible are never listed, whatever the filters.
                                            if (file.Length > 0 && inclusionStateHelper.IsEligible(file.FullName))
                                            {
                                                // A file counts as having an included ancestor when
                                                // its parent folder is included or itself has one.
                                                items.Add(new FileInfo(parentFolder.DriveVSN, file.FullName)
                                                {
                                                    IsIncluded = isIncluded,
                                                    IsAncestorIncluded = parentFolder.IsIncluded || parentFolder.IsAncestorIncluded,
                                                    IsEligible = true,
                                                    IsProtected = nProtected,
                                                    IsUnprotectable = nUnprotectable,
                                                    ModifiedDate = file.LastWriteTime,
                                                    Size = file.Length,
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {

                }
            }

            // These helper filters also run on the subfolders, which the file-level checks above
            // did not touch.
            if (!_showExcluded)
            {
                BackupSelectorHelper.AddChildItemsInIncludeFile(inclusionStateHelper, items, parentFolder.FullPath);
                BackupSelectorHelper.RemoveChildItemsInExcludeFile(inclusionStateHelper, items, parentFolder.FullPath);
            }

            if (!_showProtected)
            {
                BackupSelectorHelper.RemoveProtectedItems(items);
            }

            if (!_showUnprotected)
            {
                BackupSelectorHelper.RemoveUnprotectedItems(items);
            }

            if (!_showUnprotectable)
            {
                BackupSelectorHelper.RemoveUnprotectableItems(items);
            }

            // Two stable sorts by Name keep every folder ahead of every file before the view's own
            // CustomSort is applied.
            List<IFileSystemInfo> mergedList = new List<IFileSystemInfo>();
            mergedList.AddRange(items.Where(item => item is FolderInfo).OrderBy(item => ((FolderInfo)item).Name));
            mergedList.AddRange(items.Where(item => item is FileInfo).OrderBy(item => ((FileInfo)item).Name));

            return mergedList;
        }

        private void OnLibraryChanged(LibraryInfo library)
        {
            if (_selectedLibrary == null)
            {
                return;
            }

            // Library names are compared case-insensitively.
            if (library.Name.ToLower() == _selectedLibrary.Name.ToLower())
            {
                Refresh();
            }
        }

        /// <summary>
        /// Writes the include or exclude choice for the clicked row, updates the row's flags so the
        /// UI reflects it at once, and raises FileSystemInfoChanged.
        /// </summary>
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            IFileSystemInfo fileInfo;
            CheckBox checkBox = (CheckBox)e.Source;

            if (checkBox.IsChecked.Value)
            {
                if (checkBox.DataContext is FolderInfo)
                {
                    // Including a folder marks it affected and clears its excluded-descendant
                    // flag.
                    fileInfo = (FolderInfo)checkBox.DataContext;
                    ((FolderInfo)fileInfo).IsAffected = true;
                    ((FolderInfo)fileInfo).IsIncluded = true;
                    ((FolderInfo)fileInfo).HasExcludedDescendents = false;
                }
                else
                {

                    fileInfo = (FileInfo)checkBox.DataContext;
                    ((FileInfo)fileInfo).IsIncluded = true;
                }

                // The target is keyed by full path and by the serial number of the drive named in
                // its first two characters.
                global::SOLROTIA.IncludeExclude.DataFileHelper.Include(new TargetState(fileInfo.FullPath, DriveUtil.GetDriveVSN(fileInfo.FullPath.Substring(0, 2))));
            }
            else
            {
                if (checkBox.DataContext is FolderInfo)
                {
                    // Excluding a folder clears all of its descendant flags as well.
                    fileInfo = (FolderInfo)checkBox.DataContext;
                    ((FolderInfo)fileInfo).IsAffected = false;
                    ((FolderInfo)fileInfo).IsIncluded = false;
                    ((FolderInfo)fileInfo).HasExcludedDescendents = false;
                    ((FolderInfo)fileInfo).HasIncludedDescendents = false;
                }
                else
                {

                    fileInfo = (FileInfo)checkBox.DataContext;
                    ((FileInfo)fileInfo).IsIncluded = false;
                }

                global::SOLROTIA.IncludeExclude.DataFileHelper.Exclude(new TargetState(fileInfo.FullPath, DriveUtil.GetDriveVSN(fileInfo.FullPath.Substring(0, 2))));

                // Removing and re-inserting the same item at its index raises collection change
                // notifications, so the ListView rebuilds that row.
                int index = FolderContents.IndexOf(fileInfo);
                FolderContents.RemoveAt(index);
                FolderContents.Insert(index, fileInfo);

            }

            // Listeners get this control as sender, which OnFileSystemInfoChanged uses to skip its
            // own events.
            if (FileSystemInfoChanged != null)
            {
                FileSystemInfoChanged(this, new FileSystemInfoEventArgs(fileInfo));
            }
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a folder row navigates into it; other rows do nothing.
            if (ListView.SelectedItem != null && ListView.SelectedItem is FolderInfo)
            {
                FolderInfo folder = (FolderInfo)ListView.SelectedItem;
                OnFolderSelected(folder);
            }
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListView.SelectedItem != null)
            {
                FileSystemInfoEventArgs eventArgs = new FileSystemInfoEventArgs((IFileSystemInfo)ListView.SelectedItem);

                if (ItemSelected != null)
                {
                    ItemSelected(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// A click on the current sort column reverses the direction, and a click on another column
        /// sorts that one ascending. The arrow template moves to the clicked header.
        /// </summary>
        private void ListViewHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked != null)
            {
                if (headerClicked.Column == _sortColumn)
                {
                    _sortDirection = (SortDirection)(((int)_sortDirection) * (-1));
                }
                else
                {
                    _sortDirection = SortDirection.Ascending;
                }

                // Remove arrow from previously sorted header
                if (_sortColumn != null)
                {
                    _sortColumn.HeaderTemplate = null;
                }

                if (_sortDirection == SortDirection.Ascending)
                {
                    headerClicked.Column.HeaderTemplate = this.FindResource("HeaderTemplateArrowUp") as DataTemplate;
                }
                else
                {
                    headerClicked.Column.HeaderTemplate = this.FindResource("HeaderTemplateArrowDown") as DataTemplate;
                }

                _sortColumn = headerClicked.Column;

                Sort();
            }
        }

        /// <summary>
        /// The default view of FolderContents is a ListCollectionView, and setting CustomSort
        /// re-sorts it at once with a new sorter holding the current column and direction.
        /// </summary>
        private void Sort()
        {
            System.Windows.Data.ListCollectionView itemSource;
            itemSource = (System.Windows.Data.ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(FolderContents);

            itemSource.CustomSort = new CustomSorter(_sortColumn, _sortDirection);
        }

        private void ListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // the following is done to avoid a rendering bug with the Clear function on ItemListMenu, some never seemingly disappears.
            ItemListMenu.Items.Clear();

            // The menu items are offered only for a single selected folder; any other selection
            // sets Handled so the menu does not open.
            if (ListView.SelectedItems.Count == 1 && ListView.SelectedItem is FolderInfo)
            {
                ItemListMenu.Items.Add(OpenExplorerMenuItem);
                ItemListMenu.Items.Add(ScanMenuItem);
            }
            else
            {
                e.Handled = true;
            }
        }

        private void OpenExplorerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            FolderInfo folder = (FolderInfo)ListView.SelectedItem;

            if (Directory.Exists(folder.FullPath) == false)
            {
                MessageBox.Show("The selected directory does not exist.");
                return;
            }

            // The /root switch opens Explorer rooted at the quoted folder path, so spaces in the
            // path are kept.
            System.Diagnostics.Process.Start("explorer.exe", "/root, \"" + folder.FullPath + "\"");
        }

        private void ScanMenuItem_Click(object sender, RoutedEventArgs e)
        {
            FolderInfo folder = (FolderInfo)ListView.SelectedItem;

            // Queues the folder for scanning; while it is queued, selecting it shows the scanning
            // message in place of its contents.
            BackupFileScanner.Instance.ScanAsync(new string[] { folder.FullPath });
        }

        /// <summary>
        /// Returns one cached helper per drive, creating it on first request from the drive's
        /// serial number.
        /// </summary>
        private InclusionStateHelper GetInclusionHelper(string drive)
        {
            if (!_inclusionHelpers.ContainsKey(drive.ToLower()))
            {
                _inclusionHelpers.Add(drive.ToLower(), new InclusionStateHelper(DriveUtil.GetDriveVSN(drive)));                
            }

            return _inclusionHelpers[drive.ToLower()];
        }

        /// <summary>
        /// Keyed by the lower-cased drive string, so "C:" and "c:" share one helper.
        /// </summary>
        Dictionary<string, InclusionStateHelper> _inclusionHelpers = new Dictionary<string, InclusionStateHelper>();
    }
}
