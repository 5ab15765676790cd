using System.IO;
using System.Linq;
using System.Threading;
using SOLROTIA.Common.Threading;
using SolmeRen.TreeView;

namespace SolmeRen.BackupSelector
{
    /// <summary>
    /// Root node for the computer's fixed drives, each shown as a folder ("C:"); it is created
    /// expanded, so the drives load as soon as the tree is built.
    /// </summary>
    public class DrivesViewModel : TreeViewItemViewModel
    {
        private const string IDENTIFIER = "Drives";

        public DrivesViewModel(BackupSelectorTreeView owner)
            : base(owner, null, IDENTIFIER, true, false, true)
        {
            IsExpanded = true;
        }

        public override void LoadChildren()
        {
            Children.Clear();
            ThreadPoolWrapper.QueueWithCatch(LoadDrives);
        }

        private void LoadDrives()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                string caption = drive.Name.Substring(0, 2);
                FolderInfo folder = BackupSelectorHelper.GetFolderInfo(BackupSelectorHelper.GetDriveVSN(caption), caption);
                Owner.Dispatcher.Invoke(new ThreadStart(() =>
                {
                    var node = new FolderViewModel((BackupSelectorTreeView)Owner, folder, this);
                    Children.Add(node);
                    node.SetExpandedState();
                }));
            }
        }

        public void OnFileSystemInfoChanged(object sender, FileSystemInfoEventArgs e)
        {
            foreach (FolderViewModel folder in Children.OfType<FolderViewModel>())
            {
                folder.OnFileSystemInfoChanged(sender, e);
            }
        }
    }
}
