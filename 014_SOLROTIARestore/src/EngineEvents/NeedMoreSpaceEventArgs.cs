/*
 * Event data carrying a needed byte count, fixed at construction.
 */
using System;
namespace SOLROTIA.Restore.EngineEvents
{
	public class NeedMoreSpaceEventArgs : EventArgs
	{
		public readonly long SpaceNeeded;
		
		public NeedMoreSpaceEventArgs(long spaceNeeded) 
		{
			SpaceNeeded = spaceNeeded;
		}
	}
}
