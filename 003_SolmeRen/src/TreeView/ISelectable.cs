/*
 * Contract for selecting or deselecting an item and reading whether it is selected.
 */
namespace SolmeRen.TreeView
{
	public interface ISelectable
	{
		void Select();
		void Deselect();
		bool IsSelected { get; }
	}
}
