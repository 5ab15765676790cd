/*
 * Carries a restore engine failure to event handlers as the caught exception plus a separate
 * message for the user, both fixed at construction.
 */
using System;
namespace SOLROTIA.Restore.EngineEvents
{
    [Serializable]
    public class RestoreErrorEventArgs : EventArgs
    {
        private readonly Exception _exception;
        private readonly string _messageForUser;
        public Exception Exception { get { return _exception; }}
        public string MessageForUser { get { return _messageForUser; }}

        public RestoreErrorEventArgs(Exception ex, string messageForUser)
        {
            _exception = ex;
            _messageForUser = messageForUser;
        }
    }
}
