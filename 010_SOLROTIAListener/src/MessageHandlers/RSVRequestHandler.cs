/*
 * Answers a peer's RSV request. It builds this machine's list of frags it stores for the machine
 * being verified, compares that list's hash with the hash the peer sent, and replies either that
 * the hashes match or with the full list. The reply is built on the calling thread, but sending it
 * is queued to the thread pool, so Handle returns before any connection is made. If the connection
 * fails, the reply is dropped and not retried.
 */
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.Frags;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance.RSV;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Storage.List;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLROTIA.Listener.MessageHandlers
{
    class RSVRequestHandler : CancellableObject, IMessageHandler
    {
        public RSVRequestHandler(OperationCanceller oc)
            : base(oc)
        {
        }

        public void Handle(P2PMessageContents contents)
        {
            {

                // The cast throws if this handler is given contents of any other type.
                var message = (RSVRequestContents)contents;

                LANVADEXLogger.Debug(LogKey.RSVRequest, "Working on RSV request: " + message.SenderName);

                FragDescriptionList2 sendersFrags = new FragDescriptionList2();
                var machineToVerify = message.MachineToVerify;

                // Frags stored here whose source is the machine being verified, found under this
                // machine's storage name; they are copied into sendersFrags so the list's hash can
                // be taken.
                var sourcedFrags = new RSVList(machineToVerify, CurrentConfig.Instance.MachineStorageName, Canceller);

                sendersFrags.AddRange(sourcedFrags);

                var response = new RSVResponseContents()
                {
                    SenderName = CurrentConfig.Instance.MachineStorageName
                };
                // On a match only the flag goes back, so the list itself is not transferred;
                // otherwise the whole list is sent for the peer to reconcile against.
                if (message.SourcedFragsHash == sendersFrags.GetHash())
                {
                    LANVADEXLogger.Debug(LogKey.RSVRequest, "Working on RSV request: HASHES MATCH");
                    response.HashesMatch = true;
                }
                else
                {
                    LANVADEXLogger.Debug(LogKey.RSVRequest, "Working on RSV request. HASHES DO NOT MATCH.  Sending response with frags: " + sendersFrags.Count);
                    response.StoredFragDescriptions = sendersFrags;
                }
                // The array order (response, sender, machine to verify) must match the unpacking
                // at the top of SendResponse.
                ThreadPoolWrapper.QueueWithCatch(SendResponse, new object[] {
                response, message.SenderName, message.MachineToVerify });

            }
        }

        private void SendResponse(object parms)
        {
            var response = (RSVResponseContents)((object[])parms)[0];
            var senderName = (Guid)((object[])parms)[1];
            var machineToVerify = (Guid)((object[])parms)[2];

            EngineState.WorkWait( 10000, Canceller );
            LANVADEXLogger.Debug(LogKey.RSVRequest, "Sending RSV response to " + senderName + " for " + machineToVerify);
            using (var conn = new P2P.P2PConnection(senderName, true, RelayMode.OutboundOnly, Canceller, new[] { P2P.P2PMessageType.RSVResponse }))
            {
                if (!conn.IsConnected)
                {
                    // Failures with any of these five results are dropped without logging; only
                    // other results produce a warning, and neither case is retried.
                    if (conn.ConnectionResult != P2PConnectionResult.DirectConnectFail &&
                        conn.ConnectionResult != P2PConnectionResult.RelayReceiverNotFound &&
                        conn.ConnectionResult != P2PConnectionResult.ConnectionCancelled &&
                        conn.ConnectionResult != P2PConnectionResult.RelayInvalidLicense &&
                        conn.ConnectionResult != P2PConnectionResult.RelayBrokerException)
                    {
                        LANVADEXLogger.Warn( LogKey.Restore, string.Format("Unable to open connection to RSV peer: {0} Connection Result: {1} ", senderName, conn.ConnectionResult));
                    }
                }
                else
                {
                    conn.SendMessage(response);
                }

            }
        }
    }
}
