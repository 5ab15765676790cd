/*
 * Event argument types that pass a worker result, or a few values, from the restore workers and
 * the peer transfer code to subscribers. Each type stores what its constructor is given and
 * exposes it only for reading. WorkCompleteEventArgs is the type QueuedThread raises with a
 * worker's result, and it accepts only RestoreWorkResult types.
 */
using System;
using SOLROTIA.Restore.Workers;

namespace SOLROTIA.Restore
{
    internal class WorkCompleteEventArgs<T> : EventArgs where T : RestoreWorkResult  
    {
        readonly T _result;
        public T Result
        {
            get { return _result; }
        }

        public WorkCompleteEventArgs(T result)
        {
            this._result = result;
        }
    }

    /// <summary>
    /// Five of these types are marked Serializable; WorkCompleteEventArgs is not.
    /// </summary>
    [Serializable]
    internal class FragsUnpackedEventArgs : EventArgs
    {
        /// <summary>
        /// The caller's array is stored as is, so later changes to that array show through these
        /// arguments.
        /// </summary>
        public readonly string[] FragsReceived;

        public FragsUnpackedEventArgs(string[] fragsReceived)
        {
            this.FragsReceived = fragsReceived;
        }
    }

    [Serializable]
    internal class TransferMessageReceivedEventArgs : EventArgs
    {
        public readonly string Message;

        public TransferMessageReceivedEventArgs(string message)
        {
            this.Message = message;
        }
    }

    [Serializable]
    internal class PeerTransferCompleteEventArgs : EventArgs
    {
        private readonly string _peerName;

        public string PeerName
        {
            get { return _peerName; }
        }

        public PeerTransferCompleteEventArgs(string peerName)
        {
            _peerName = peerName;
        }
    }
    [Serializable]
    internal class PeerNoRestoreRequestEventArgs : EventArgs
    {
        private readonly string _peerName;

        public string PeerName
        {
            get { return _peerName; }
        }

        public PeerNoRestoreRequestEventArgs(string peerName)
        {
            _peerName = peerName;
        }
    }


    [Serializable]
    internal class PeerStoredFragsEventArgs : EventArgs
    {
        private readonly string _peerName;

        public string PeerName
        {
            get { return _peerName; }
        }

        /// <summary>
        /// Assigned only by the constructor, like the peer name.
        /// </summary>
        private int _count;

        public int Count
        {
            get { return _count; }
        }

        public PeerStoredFragsEventArgs(string peerName, int count)
        {
            _peerName = peerName;
            _count = count;
        }
    }  
}
