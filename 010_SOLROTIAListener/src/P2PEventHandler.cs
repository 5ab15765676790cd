/*
 * Connects the peer transport's receive events to local processing. Backup transfers, RSV requests
 * and responses, erased-ahead, delete-frags and restore transfers are pushed onto an
 * IncomingMessageQueue for its worker thread. Restore requests, restore cancellations and resume
 * signals go straight to a RestoreRequestSupervisor on the event's thread. Events are subscribed
 * in the constructor, but the queue is only created in Start, so Start must run before queued
 * messages arrive. One canceller is shared by the supervisor, the queue and its handlers.
 */
using System;
using System.Linq;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Listener.MessageHandlers;
using SOLROTIA.Common.Threading;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Logging;
using SOLROTIA.Database.Record;
using SOLROTIA.Listener.RestoreRequest;

using SOLROTIA.IO;

namespace SOLROTIA.Listener
{
    public class P2PEventHandler : IEngineWorker, ICancellable
    {
        RestoreRequestSupervisor RequestSupervisor;
        IncomingMessageQueue incomingMessageQueue;

        public event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;

        /// <summary>
        /// Reset in Start, so the handler can be started again after CancelAsync.
        /// </summary>
        OperationCanceller Canceller = new OperationCanceller();
        public P2PEventHandler()
        {
            RequestSupervisor = new RestoreRequestSupervisor(Canceller);

            // With no transport instance, nothing is subscribed and no messages reach this class.
            if (P2PTransportProxy.Instance != null)
            {
                P2PTransportProxy.Instance.Events.RecvBackupTransfer += Events_RecvBackupTransfer;
                P2PTransportProxy.Instance.Events.RecvErasedAhead += Events_RecvErasedAhead;
                P2PTransportProxy.Instance.Events.RecvRestoreThese += Events_RecvRestoreThese;
                P2PTransportProxy.Instance.Events.RecvRSVRequest += Events_RecvRSVRequest;
                P2PTransportProxy.Instance.Events.RecvRSVResponse += Events_RecvRSVResponse;
                P2PTransportProxy.Instance.Events.RecvDeleteStoredFrags += Events_RecvDeleteStoredFrags;
                P2PTransportProxy.Instance.Events.RecvRestoreTransfer += Events_RecvRestoreTransfer;
                P2PTransportProxy.Instance.Events.RecvCancelRestore += Events_RecvCancelRestore;
                P2PTransportProxy.Instance.Events.RecvResumeRestore += Events_RecvResumeRestore;
            }
            
        }

        #region IEngineWorker Members

        /// <summary>
        /// Cancels shared work first, then detaches from the transport's events so no further
        /// messages are delivered.
        /// </summary>
        public void CancelAsync()
        {
            Canceller.CancelAsync();

            //remove events
            P2PTransportProxy.Instance.Events.RemoveEventSubscriptions();
        }

        public void Stop()
        {
            incomingMessageQueue.InterruptJoinAbort(5000);
        }

        /// <summary>
        /// Each start creates a new queue with its own worker thread and reattaches the
        /// corrupt-database forwarding to it.
        /// </summary>
        public void Start()
        {
            Canceller.Reset();
            incomingMessageQueue = new IncomingMessageQueue(Canceller);

            incomingMessageQueue.OnCorruptClientDatabase += new EventHandler<CorruptClientDBEventArgs>(incomingMessageQueue_OnCorruptClientDatabase);

            incomingMessageQueue.RunAsync();
        }

        void incomingMessageQueue_OnCorruptClientDatabase(object sender, CorruptClientDBEventArgs e)
        {
            if (OnCorruptClientDatabase != null)
                OnCorruptClientDatabase(sender, e);
        }

        void Events_RecvDeleteStoredFrags(object sender, P2PMessageRecvEventArgs e)
        {
            incomingMessageQueue.AddToQueue(e.MessageContents);
        }


        void Events_RecvRSVResponse(object sender, P2PMessageRecvEventArgs e)
        {
            incomingMessageQueue.AddToQueue(e.MessageContents);
        }

        public void Events_RecvRSVRequest(object sender, P2PMessageRecvEventArgs e)
        {
            incomingMessageQueue.AddToQueue(e.MessageContents);
        }

        void Events_RecvRestoreTransfer(object sender, P2PMessageRecvEventArgs e)
        {
            incomingMessageQueue.AddToQueue(e.MessageContents);
        }

        /// <summary>
        /// Restore requests are handled on the event's thread rather than queued; any exception,
        /// including a bad cast or one rethrown by GetTheseChunkRequestHandler, is logged here so
        /// it does not reach the transport.
        /// </summary>
        void Events_RecvRestoreThese(object sender, P2PMessageRecvEventArgs e)
        {
            try
            {
                RestoreTheseContents contents = (RestoreTheseContents)e.MessageContents;

                LANVADEXLogger.Info(LogKey.Restore_ReceiveRestoreRequest, "******* Received restore these message from " + contents.SenderName.ToString());

                GetTheseChunkRequestHandler(contents);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Exit_Unhandled, "Events_RecvRestoreThese error.", ex, true);
            }
        }

        void Events_RecvErasedAhead(object sender, P2PMessageRecvEventArgs e)
        {
            incomingMessageQueue.AddToQueue(e.MessageContents);
        }

        void Events_RecvBackupTransfer(object sender, P2PMessageRecvEventArgs args)
        {   
            incomingMessageQueue.AddToQueue(args.MessageContents);
        }
        /// <summary>
        /// Cancels whatever restore request the supervisor holds for the sending machine's Guid.
        /// </summary>
        void Events_RecvCancelRestore(object sender, P2PMessageRecvEventArgs e)
        {
            CancelRequestProcessor(e.MessageContents.SenderName);
        }

        void Events_RecvResumeRestore(object sender, P2PMessageRecvEventArgs e)
        {
            RequestSupervisor.ServiceRequests();
        }
        #endregion

        
        void CancelRequestProcessor(Guid senderName)
        {
            RequestSupervisor.CancelRequest(senderName);
        }

        /// <summary>
        /// For an unknown request ID with a non-empty chunk list, it adds a new restore record; an
        /// empty list only logs a warning. A known ID has its suspend flag cleared. In every case
        /// the supervisor is then asked to service requests. Errors are logged and rethrown, so
        /// Events_RecvRestoreThese logs them a second time.
        /// </summary>
        void GetTheseChunkRequestHandler(RestoreTheseContents message)
        {
            try
            {
                LANVADEXLogger.Info(LogKey.RestoreRequestError_Get_These, String.Format("Received Get These Request from {0} ForceRelay: {1}", message.SenderName, message.ForceRelay));

                RestoreRequestRecord rrr = RestoreRequestRecord.SelectByRestoreRequestID(message.RestoreRequestID);
                if (rrr == null)
                {
                    if (message.IncludeChunkList.Any())
                        RestoreRequestRecord.AddGetJustTheseChunk(message.SenderName, message.SourceMachineName, message.IncludeChunkList, message.RestoreRequestID, message.ForceRelay);
                    else
                        LANVADEXLogger.Warn(LogKey.Restore_ReceiveEmptyRestoreRequest, "Received get these request with an empty list.");
                }
                else
                {
                    //storage node resent a request we already know about
                    LANVADEXLogger.Info(LogKey.RestoreRequestProcessor_DeleteFailedRestoreJob, "We've already received this request before. If it's suspended resume it.");
                    // Clearing the suspend flag lets a request that was paused be picked up again
                    // by the servicing call below.
                    rrr.UpdateSuspendTransfer(false);
                }

                // Runs even when nothing new was recorded, so existing requests also get serviced.
                RequestSupervisor.ServiceRequests();
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.RestoreRequestError_Get_These, "Unknown GetTheseRequestHandler error", e, true);
                throw;
            }            
        }
    }
}
