/*
 * Handles a peer's reply to an RSV request. When the hashes differ, the frag descriptions the peer
 * sent are synced into local records. The sync counts go to the stat collector, and the peer is
 * marked as having responded. Any duplicate or stranded frags found are sent back to the peer in
 * one DeleteStoredFrags message on a pool thread. The sender's StorageTargetSync lock is released
 * after handling, whether or not handling throws.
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
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLROTIA.Listener.MessageHandlers
{
    class RSVResponseHandler : CancellableObject, IMessageHandler
    {
        public RSVResponseHandler(OperationCanceller threadCanceller)
            : base(threadCanceller)
        {
        }

        public void Handle(P2PMessageContents contents)
        {
            try
            {
                HandleRSVResponse((RSVResponseContents)contents);
            }
            finally
            {
                // Runs even if the cast or the handling throws, so this handler does not leave the
                // sender's lock held on failure.
                StorageTargetSync.Instance.ReleaseLock( contents.SenderName );
            }

        }

        private void HandleRSVResponse(RSVResponseContents message)
        {
            try
            {
                // When the hashes match, this default result is passed unchanged to the stat
                // collector and to the checks below.
                SyncFragsResult syncFragResult = new SyncFragsResult();
                if (!message.HashesMatch)
                {
                    syncFragResult = SourcedFragsHelper.SyncFragDescriptions(message.SenderName, message.StoredFragDescriptions, Canceller);


                }
                RSVStatCollector.Update(syncFragResult.RecordsDeleted, syncFragResult.RecordsAdded, syncFragResult.DupFrags.Count, syncFragResult.StrandedFrags.Count);

                StorageMachinesHelper.SetRSVResponseReceived(message.SenderName, Canceller, false);

                // Duplicates and stranded frags are merged into one list, so the peer gets a
                // single delete request.
                if (syncFragResult.DupFrags.Any() || syncFragResult.StrandedFrags.Any())
                {
                    var deleteThese = new FragDescriptionList2();
                    deleteThese.AddRange(syncFragResult.DupFrags);
                    deleteThese.AddRange(syncFragResult.StrandedFrags);
                    var delContents = new DeleteStoredFragsContents(CurrentConfig.Instance.MachineStorageName, deleteThese);
                    ThreadPoolWrapper.QueueWithCatch(SendResponse, new object[]{message, delContents});
                }

            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RSVRequest, "Error handling RSVResponse", ex);
                // Logged here and rethrown to Handle, whose finally still releases the lock.
                throw ex;
            }
        }

        private void SendResponse(object parms)
        {
            try
            {
                var message = (RSVResponseContents)((object[])parms)[0];
                var delContents = (DeleteStoredFragsContents)((object[])parms)[1];
                
                EngineState.WorkWait( 10000, Canceller );
                // If the connection fails, the delete list is dropped without logging or retry.
                using (var conn = new P2P.P2PConnection(message.SenderName, true, RelayMode.OutboundOnly, Canceller, new[] { P2P.P2PMessageType.DeleteStoredFrags }))
                {
                    if (conn.IsConnected)
                    {
                        conn.SendMessage(delContents);
                    }
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RSVRequest, "Error handling RSVResponse", ex);
                throw ex;
            }
        }
    }
}
