/*
 * Event data carrying one completion percentage, read-only after construction.
 */
using System;

namespace SOLROTIA.Restore.EngineEvents
{
	public class ProgressedEventArgs : EventArgs
	{
        public double PercentComplete { get; private set; }

        public ProgressedEventArgs(double percentComplete)
		{
            PercentComplete = percentComplete;
		}
	}
}
