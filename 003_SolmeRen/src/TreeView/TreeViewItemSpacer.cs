/*
 * A tree item with an empty label and three false base flags whose only data is a Height set at
 * construction.
 */
using System.Windows.Threading;

namespace SolmeRen.TreeView
{
    public class TreeViewItemSpacer : TreeViewItemViewModel
    {
        public TreeViewItemSpacer(DispatcherObject owner, TreeViewItemViewModel parent, int height)
            : base(owner, parent, "", false, false, false)
        {
            Height = height;
        }

        public int Height { get; private set; }
    }
}
