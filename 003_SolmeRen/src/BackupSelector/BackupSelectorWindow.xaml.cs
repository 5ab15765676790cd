using System;
using System.Windows;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// The window where the user chooses what to back up: the drives and libraries on the left,
    /// the content of the chosen folder or library on the right. A change made on either side is
    /// passed to both. Only one is open at a time (Instance).
    /// </summary>
    public partial class BackupSelectorWindow : Window
    {
        public static BackupSelectorWindow Instance { get; private set; }

        public BackupSelectorWindow()
        {
            InitializeComponent();
            Instance = this;

            SelectorTree.ItemSelected += OnItemSelected;
            SelectorTree.FileSystemInfoChanged += SelectorTree.OnFileSystemInfoChanged;
            SelectorTree.FileSystemInfoChanged += ContentList.OnFileSystemInfoChanged;
            ContentList.FileSystemInfoChanged += SelectorTree.OnFileSystemInfoChanged;
            ShowTree();
        }

        private void ShowTree()
        {
            SelectorTree.ShowProtected = ShowProtected.IsChecked == true;
            SelectorTree.ShowUnprotected = ShowUnprotected.IsChecked == true;
            SelectorTree.ShowUnprotectable = ShowUnprotectable.IsChecked == true;
            SelectorTree.ShowExcluded = ShowExcluded.IsChecked == true;
            SelectorTree.PopulateTree(new MachineViewModel(SelectorTree));
        }

        private void OnItemSelected(object sender, FileSystemInfoEventArgs e)
        {
            if (e.FileSystemItem is FolderInfo)
                ContentList.OnFolderSelected((FolderInfo)e.FileSystemItem);
            else if (e.FileSystemItem is LibraryInfo)
                ContentList.OnLibrarySelected((LibraryInfo)e.FileSystemItem);
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            ShowTree();
            ContentList.Refresh(SelectorTree.ShowProtected, SelectorTree.ShowUnprotected, SelectorTree.ShowUnprotectable, SelectorTree.ShowExcluded);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Instance = null;
        }
    }
}
