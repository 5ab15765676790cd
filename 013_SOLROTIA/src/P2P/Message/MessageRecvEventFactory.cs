/*
 * Turns an incoming message stream into a typed contents object and raises the event registered
 * for its message type. InvokeRecvEvent chooses an event and an empty contents instance by message
 * type, fills the contents from the stream, and then calls the handler with a null sender.
 * Subscribers attach to the public events, and RemoveEventSubscriptions detaches them all. The
 * constructor is internal, so only code in the same assembly can create an instance.
 */
using System;
using System.IO;
using SOLROTIA.Common.Events;
using SOLROTIA.Logging;
using SOLROTIA.P2P.Message.Contents;

namespace SOLROTIA.P2P.Message
{
    public class MessageRecvEventFactory
    {
        /// <summary>
        /// Each event receives P2PMessageRecvEventArgs whose contents were already read in full
        /// from the stream.
        /// </summary>
        public event EventHandler<P2PMessageRecvEventArgs> RecvBackupTransfer;
        public event EventHandler<P2PMessageRecvEventArgs> RecvErasedAhead;
        public event EventHandler<P2PMessageRecvEventArgs> RecvCancelRestore;
        public event EventHandler<P2PMessageRecvEventArgs> RecvRestoreAll;
        public event EventHandler<P2PMessageRecvEventArgs> RecvRestoreAllExcept;
        public event EventHandler<P2PMessageRecvEventArgs> RecvRestoreThese;
        public event EventHandler<P2PMessageRecvEventArgs> RecvResumeRestore;
        public event EventHandler<P2PMessageRecvEventArgs> RecvRestoreTransfer;
        public event EventHandler<P2PMessageRecvEventArgs> RecvRestoreTransferComplete;
        public event EventHandler<P2PMessageRecvEventArgs> RecvNoOriginalRestoreRequest;
        public event EventHandler<P2PMessageRecvEventArgs> RecvStoredFrags;
        public event EventHandler<P2PMessageRecvEventArgs> RecvRSVRequest;
        public event EventHandler<P2PMessageRecvEventArgs> RecvRSVResponse;
        public event EventHandler<P2PMessageRecvEventArgs> RecvDeleteStoredFrags;
        public event EventHandler<P2PMessageRecvEventArgs> RecvP2PLoggingRequest;

        /// <summary>
        /// Internal, so only code in the same assembly creates the factory and can reach
        /// InvokeRecvEvent.
        /// </summary>
        internal MessageRecvEventFactory()
        {
        }

        /// <summary>
        /// Clears every event declared above by passing each backing delegate by ref to
        /// SubscriptionRemover.RemoveDelegates. A newly added event must be listed here too, or its
        /// subscribers stay attached.
        /// </summary>
        public void RemoveEventSubscriptions()
        {
            SubscriptionRemover.RemoveDelegates(ref RecvBackupTransfer);
            SubscriptionRemover.RemoveDelegates(ref RecvErasedAhead);
            SubscriptionRemover.RemoveDelegates(ref RecvCancelRestore);
            SubscriptionRemover.RemoveDelegates(ref RecvRestoreAll);
            SubscriptionRemover.RemoveDelegates(ref RecvRestoreAllExcept);
            SubscriptionRemover.RemoveDelegates(ref RecvRestoreThese);
            SubscriptionRemover.RemoveDelegates(ref RecvResumeRestore);
            SubscriptionRemover.RemoveDelegates(ref RecvRestoreTransfer);
            SubscriptionRemover.RemoveDelegates(ref RecvRestoreTransferComplete);
            SubscriptionRemover.RemoveDelegates(ref RecvNoOriginalRestoreRequest);
            SubscriptionRemover.RemoveDelegates(ref RecvStoredFrags);
            SubscriptionRemover.RemoveDelegates(ref RecvRSVRequest);
            SubscriptionRemover.RemoveDelegates(ref RecvRSVResponse);
            SubscriptionRemover.RemoveDelegates(ref RecvDeleteStoredFrags);
            SubscriptionRemover.RemoveDelegates(ref RecvP2PLoggingRequest);
        }

        //This is the only way to raise our message events
        internal void InvokeRecvEvent(P2PMessageType messageType, Stream messageStream)
        {
            // Stays null when the type has no case below or when the matching event has no
            // subscribers; both cases lead to the warning branch.
            EventHandler<P2PMessageRecvEventArgs> handler = null;

            // Logged before dispatch, so even a message that finds no handler leaves a debug
            // entry.
            LANVADEXLogger.Debug(LogKey.P2P, string.Format("Receiving a {0} message", messageType.ToString()));
            P2PMessageContents messageContents = null;
            // Each case copies its event into handler and creates an empty contents object of the
            // matching class. The copy is checked and called as one snapshot, so an unsubscribe in
            // between cannot turn it null.
            switch (messageType)
            {
                case P2PMessageType.BackupTransfer:
                    handler = RecvBackupTransfer;
                    messageContents = new BackupTransferContents();
                    break;
                case P2PMessageType.RestoreTransfer:
                    handler = RecvRestoreTransfer;
                    messageContents = new RestoreTransferContents();
                    break;
                case P2PMessageType.RestoreTheseRequest:
                    handler = RecvRestoreThese;
                    messageContents = new RestoreTheseContents();
                    break;
                case P2PMessageType.ResumeRestoreRequest:
                    handler = RecvResumeRestore;
                    messageContents = new ResumeRestoreContents();
                    break;
                case P2PMessageType.CancelRestoreRequest:
                    handler = RecvCancelRestore;
                    messageContents = new CancelRestoreContents();
                    break;
                case P2PMessageType.ErasedAhead:
                    handler = RecvErasedAhead;
                    messageContents = new ErasedAheadContents();
                    break;
                case P2PMessageType.RestoreTransferComplete:
                    handler = RecvRestoreTransferComplete;
                    messageContents = new RestoreTransferCompleteContents();
                    break;
                case P2PMessageType.StoredFrags:
                    handler = RecvStoredFrags;
                    messageContents = new StoredFragsContents();
                    break;
                case P2PMessageType.RSVRequest:
                    handler = RecvRSVRequest;
                    messageContents = new RSVRequestContents();
                    break;
                case P2PMessageType.RSVResponse:
                    handler = RecvRSVResponse;
                    messageContents = new RSVResponseContents();
                    break;
                case P2PMessageType.DeleteStoredFrags:
                    handler = RecvDeleteStoredFrags;
                    messageContents = new DeleteStoredFragsContents();
                    break;
                case P2PMessageType.P2PLoggingRequest:
                    handler = RecvP2PLoggingRequest;
                    messageContents = new P2PLoggingRequestContent();
                    break;
            }

            // Without a handler the stream is never read or disposed here. Since messageContents
            // may also be null, it is only touched inside this branch.
            if (handler != null)
            {
                // Disposing the BinaryReader also closes messageStream, so callers must not use
                // the stream after a handled message.
                using (BinaryReader reader = new BinaryReader(messageStream))
                {
                    // Contents are fully read before the handler runs, so handlers see a complete
                    // object. If reading throws, the exception leaves this method and no event is
                    // raised.
                    messageContents.Initialize(reader);
                }

                // Handlers run synchronously on the calling thread with a null sender; the
                // contents object is the only data they receive.
                handler(null, new P2PMessageRecvEventArgs(messageContents));
            }
            else
                LANVADEXLogger.Warn(LogKey.P2P, "Event is NULL!. " + messageType.ToString());
        }
    }
}
