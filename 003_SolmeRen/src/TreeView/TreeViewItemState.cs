/*
 * Tree item activity: Idle or Busy. Idle is zero and so the default.
 */
namespace SolmeRen.TreeView
{
	public enum TreeViewItemState { Idle, Busy };
}
