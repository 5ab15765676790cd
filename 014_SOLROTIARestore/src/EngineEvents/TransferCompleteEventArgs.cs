/*
 * Event data with no fields; raising the event is the whole signal.
 */
using System;
namespace SOLROTIA.Restore.EngineEvents
{
	public class TransferCompleteEventArgs : EventArgs
	{
		public TransferCompleteEventArgs() 
		{ 
		}
	}
}
