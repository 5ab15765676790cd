/*
 * Contract for turning a highlight on or off and reading back the current flag.
 */
namespace SolmeRen.TreeView
{
	public interface IHighlightable
	{
		void Highlight();
		void Unhighlight();
		bool IsHightlighted { get; }
	}
}
