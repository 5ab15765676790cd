/*
 * Carries the requested pause length, in milliseconds, to PauseClicked handlers.
 */
using System;

namespace SolmeRen
{
    public class PauseBackupEventArgs : EventArgs 
    {
        public long DurationMS { get; set; }
    }
}
