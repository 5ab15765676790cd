/*
 * Callback that receives the TreeViewItemViewModel whose state changed and returns nothing.
 */
namespace SolmeRen.TreeView
{
	public delegate void ItemStateChangeHandler(TreeViewItemViewModel source);
}
