using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolmeRen.TreeView;
using SolmeRen.Workers;
using Microsoft.WindowsAPICodePack.Shell;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// Interaction logic for BackupSelectorTreeView.xaml
    /// </summary>
    public partial class BackupSelectorTreeView
    {
        public event EventHandler<FileSystemInfoEventArgs> FileSystemInfoChanged;
        public event EventHandler<FileSystemInfoEventArgs> ItemSelected;

        public bool ShowProtected { get; set; }
        public bool ShowUnprotected { get; set; }
        public bool ShowUnprotectable { get; set; }
        public bool ShowExcluded { get; set; }

        private readonly List<TreeViewItemViewModel> _busyItems = new List<TreeViewItemViewModel>();
        private FolderViewModel _menuFolder;

        public BackupSelectorTreeView()
        {
            InitializeComponent();
        }

        public void PopulateTree(MachineViewModel machineViewModel)
        {
            DataContext = machineViewModel;
        }

        public void HandleItemStateChanged(TreeViewItemViewModel source)
        {
            // Busy and Idle are tracked per item, so a repeated Busy or Idle from the same item
            // adds or removes it at most once; any other state leaves the list as it is.
            if (source.State == TreeViewItemState.Busy && !_busyItems.Contains(source))
            {
                _busyItems.Add(source);
            }
            else if (source.State == TreeViewItemState.Idle && _busyItems.Contains(source))
            {
                _busyItems.Remove(source);
            }

            // Invoke runs the cursor change on the UI thread, so this method may be called from a
            // worker thread; the cursor stays Wait until every item that reported Busy has
            // reported Idle again.
            Dispatcher.Invoke(new ThreadStart(() => Cursor = (_busyItems.Count == 0) ? Cursors.Arrow : Cursors.Wait));
        }

        public void ClearSelection()
        {
            // Unselect previously selected item.
            if (TreeView.SelectedItems.Count > 0)
            {
                // SetSelections with only the first selected item narrows a multi-selection down
                // to that one item.
                TreeView.SetSelections(TreeView.SelectedItems[0]);
            }
        }

        #region Event Handlers

        private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Dynamically build the context menu to match the item's type
            TreeView.ContextMenu.Items.Clear();
            // The menu starts hidden and empty, so it only appears when a single folder under the
            // cursor adds its items below.
            TreeView.ContextMenu.Visibility = Visibility.Hidden;

            if (TreeView.SelectedItems.Count != 1)
            {
                return; // Everything we handle here is single select only
            }

            // Find out exactly which item the cursor is over since there isn't a useful selection event.
            System.Windows.Point p = Mouse.GetPosition(TreeView);
            object hitTestResults = InputHitTest(p);
            
            // Only a hit on an item's name text counts; a click on the checkbox, the expander or
            // empty space shows no menu.
            if (!(hitTestResults is System.Windows.Controls.TextBlock))
            {
                return;
            }

            // The TextBlock's DataContext is the view model that its data template is bound to.
            TreeViewItemViewModel source = (TreeViewItemViewModel)((System.Windows.Controls.TextBlock)hitTestResults).DataContext;

            // Folder is most basic type, other than drives, but can span libraries
            if (source is FolderViewModel)
            {
                _menuFolder = (FolderViewModel)source;
                TreeView.ContextMenu.Items.Add(openExplorerMenuItem);
                TreeView.ContextMenu.Items.Add(scanMenuItem);
                TreeView.ContextMenu.Visibility = Visibility.Visible;
            }

        }

        private void openExplorerMenuItem_Click(object sender, RoutedEventArgs e)
        {

            // The folder recorded when the menu was built is the item the menu was built for.
            FolderViewModel fvm = _menuFolder;
            string dir = fvm.FolderInfo.FullPath;

            if (!System.IO.Directory.Exists(dir))
            {
                System.Windows.MessageBox.Show("The selected directory does not exist.");
                return;
            }

            // The /root switch opens Explorer with this folder as the top of its view; the path is
            // quoted so that spaces in it stay one argument.
            System.Diagnostics.Process.Start("explorer.exe", "/root, \"" + dir + "\"");
        }

        private void scanMenuItem_Click(object sender, RoutedEventArgs e)
        {
            FolderViewModel fvm = _menuFolder;
            // ScanAsync takes an array of paths, so a single folder is wrapped in a one-item
            // array.
            BackupFileScanner.Instance.ScanAsync(new[] { fvm.FolderInfo.FullPath });
        }

        #endregion

        #region Worker callbacks

        public void OnFileSystemInfoChanged(object sender, FileSystemInfoEventArgs e)
        {
            // Use invoke because the child works on the worker thread's call back
            Dispatcher.Invoke((ThreadStart) (() => ((MachineViewModel) DataContext).OnFileSystemInfoChanged(sender, e)));
        }

        #endregion

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is FolderViewModel)
            {
                if (ItemSelected != null)
                {
                    FolderViewModel fvm = (FolderViewModel)e.NewValue;
                    ItemSelected(this, new FileSystemInfoEventArgs(fvm.FolderInfo));
                }
            }
            else if (e.NewValue is LibraryViewModel)
            {
                if (ItemSelected != null)
                {
                    LibraryViewModel lvm = (LibraryViewModel)e.NewValue;
                    ItemSelected(this, new FileSystemInfoEventArgs(lvm.LibraryInfo));
                }
            }
        }

        private void FolderCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkBx = (System.Windows.Controls.CheckBox)e.Source;
            FolderViewModel fvm = chkBx.DataContext as FolderViewModel;

            // IsChecked.Value throws if the checkbox is ever in the indeterminate (null) state.
            if (chkBx.IsChecked.Value)
            {
                fvm.Include(true);
                // Ticking an item also selects it, so that the details panel shows its full
                // metrics.
                TreeView.SetSelections(TreeView.FindTreeViewItem(TreeView, fvm));

                if (ItemSelected != null)
                {
                    // Need item selected to show full metrics
                    ItemSelected(this, new FileSystemInfoEventArgs(fvm.FolderInfo));
                }
            }
            else
            {
                fvm.Exclude(true);
            }

            if (FileSystemInfoChanged != null)
            {
                // Also must be in selected list for any included children to be rendered as included
                FileSystemInfoChanged(this, new FileSystemInfoEventArgs(fvm.FolderInfo));
            }
        }

        private void LibraryCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkBx = (System.Windows.Controls.CheckBox)e.Source;
            LibraryViewModel lvm = chkBx.DataContext as LibraryViewModel;

            if (chkBx.IsChecked.Value)
            {
                lvm.Include(true);
                TreeView.SetSelections(TreeView.FindTreeViewItem(TreeView, lvm));

                if (ItemSelected != null)
                {
                    // Need item selected to show full metrics
                    ItemSelected(this, new FileSystemInfoEventArgs(lvm.LibraryInfo));
                }
            }
            else
            {
                lvm.Exclude(true);
            }

            if (FileSystemInfoChanged == null)
            {
                return;
            }

            FileSystemInfoChanged(this, new FileSystemInfoEventArgs(lvm.LibraryInfo));

            // Each folder in the library is reported on its own as well, so that the folders that
            // make up the library also show the change.
            ShellLibrary sLibrary = ShellLibrary.Load(lvm.LibraryInfo.Name, true);

            try
            {
                foreach (ShellFileSystemFolder folder in sLibrary)
                {
                    // The first two characters of the path are taken as the drive, for example
                    // "C:" from "C:\Users"; the drive's serial number is looked up from them.
                    FolderInfo fiFolder = BackupSelectorHelper.GetFolderInfo(BackupSelectorHelper.GetDriveVSN(folder.Path.Substring(0,2)), folder.Path);
                    FileSystemInfoChanged(this, new FileSystemInfoEventArgs(fiFolder));
                }
            }
            finally
            {
                // The library is disposed even if building or reporting one of its folders throws.
                if (sLibrary != null)
                {
                    sLibrary.Dispose();
                }
            }
        }
    }
}
