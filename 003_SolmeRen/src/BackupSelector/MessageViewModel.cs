/*
 * A non-expandable tree node that only holds a message string to show under a folder.
 */
using SolmeRen.TreeView;

namespace SolmeRen.BackupSelector
{
	public class MessageViewModel : TreeViewItemViewModel
	{
		private const string IDENTIFIER = "";

		public MessageViewModel(BackupSelectorTreeView owner, FolderViewModel parentFolder, string message)
			: base(owner, parentFolder, IDENTIFIER, false, false, false)
		{
			this.Message = message;
		}

		public string Message { get; private set; }
	}
}
