/*
 * Seven restore states stored as int; in declared order they run 0–6, so Restoring is the default
 * value.
 */
namespace SolmeRen
{
	public enum RestoreState : int
	{
		Restoring,
		Paused,
		Pausing,
		Cancelled,
		Completed,
		Stopping,
		Starting
	}
}
