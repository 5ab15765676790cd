using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolmeRen.TreeView
{
	/// <summary>
	/// A tree text block that shows highlight and selection by painting its parent StackPanel.
	/// </summary>
	public class SelectableTextBlock : TextBlock, IHighlightable, ISelectable
	{
		public SelectableTextBlock()
		{
		}

		#region IHighlightable members
		public virtual void Highlight()
		{
            // The parent must be a StackPanel, otherwise the cast throws. FindResource throws if
            // the brush key cannot be found.
            var sp = (StackPanel)this.Parent;
            sp.Background = System.Windows.Media.Brushes.Tan;            
            this.Background = (LinearGradientBrush)this.FindResource("TreeViewHeaderHoverBrush");
			this.Foreground = System.Windows.Media.Brushes.Black;
			this.isHighlighted = true;
		}
		public virtual void Unhighlight()
		{
            // This clears both the panel background and this block's own background set by
            // Highlight.
            var sp = (StackPanel)this.Parent;
            sp.Background = System.Windows.Media.Brushes.Transparent;
            this.Background = System.Windows.Media.Brushes.Transparent;
			this.Foreground = System.Windows.Media.Brushes.Black;
			this.isHighlighted = false;
		}

		bool isHighlighted = false;
		public bool IsHightlighted
		{
			get { return this.isHighlighted; }
		}
		#endregion

		#region ISelectable members
		public virtual void Select()
		{
            // Selection paints only the panel. Deselect clears the panel again but leaves the
            // block's own background as it is.
            var sp = (StackPanel)this.Parent;
            sp.Background = (LinearGradientBrush)this.FindResource("TreeViewHeaderSelectedBrush");
			this.isSelected = true;
		}
		public virtual void Deselect()
		{
            var sp = (StackPanel)this.Parent;
            sp.Background = System.Windows.Media.Brushes.Transparent;
			this.Foreground = System.Windows.Media.Brushes.Black;
			this.isSelected = false;
		}

		bool isSelected = false;
		public bool IsSelected
		{
			get { return this.isSelected; }
		}
		#endregion
	}
}
