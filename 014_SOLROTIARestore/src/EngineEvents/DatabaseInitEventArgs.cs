/*
 * Event data reporting a database initialization result as Success, Failed or ShouldRetry.
 */
using System;

namespace SOLROTIA.Restore.EngineEvents
{
	public class DatabaseInitEventArgs : EventArgs
	{
		public enum State { Success, Failed, ShouldRetry }
		public State InitState { get; private set; }
		public DatabaseInitEventArgs(State state) 
		{ 
			InitState = state;
		}
	}
}
