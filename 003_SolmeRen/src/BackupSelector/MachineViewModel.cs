/*
 * Builds the top-level nodes of the backup selector tree. When the platform supports shell
 * libraries, the list holds the Libraries node between two spacers, then the Drives node. The
 * Drives node is always added. OnFileSystemInfoChanged passes each event to the drives nodes
 * first, then to the libraries nodes.
 */
using System.Collections.Generic;
using System.Linq;
using SolmeRen.TreeView;
using Microsoft.WindowsAPICodePack.Shell;

namespace SolmeRen.BackupSelector
{
	public class MachineViewModel
	{
		private readonly List<TreeViewItemViewModel> _nodes = new List<TreeViewItemViewModel>();

		public MachineViewModel(BackupSelectorTreeView owner)
		{
			if (ShellLibrary.IsPlatformSupported)
			{
				// The last argument is passed as 10 here and 15 below.
				_nodes.Add(new TreeViewItemSpacer(owner, null, 10));
				_nodes.Add(new LibrariesViewModel(owner));
				_nodes.Add(new TreeViewItemSpacer(owner, null, 15));
			}
			
			_nodes.Add(new DrivesViewModel(owner));
		}
		
		public void OnFileSystemInfoChanged(object sender, FileSystemInfoEventArgs e)
		{
			foreach (var item in _nodes.Where(node => node is DrivesViewModel))
			{
				DrivesViewModel dvm = (DrivesViewModel)item;
				dvm.OnFileSystemInfoChanged(sender, e);
			}

			foreach (var item in _nodes.Where(node => node is LibrariesViewModel))
			{
				LibrariesViewModel lvm = (LibrariesViewModel)item;
				lvm.OnFileSystemInfoChanged(sender, e);
			}
		}

		public IEnumerable<TreeViewItemViewModel> Nodes
		{
			get { return _nodes; }
		}

	}
}
