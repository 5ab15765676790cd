/*
 * Asks a peer over P2P to send back the chunks needed for the restore. SendRequest makes sure the
 * transport is registered and then hands the chunk list from TransferModeTracker to DoJustThese.
 * DoJustThese opens a connection that allows RestoreThese messages and sends one
 * RestoreTheseContents message. The connection outcome flows back through the out parameter.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.Logging;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Restore.Notes;

namespace SOLROTIA.Restore.Status
{
    internal static class RestoreRequestHelper
    {
        private const int MAX_CONNECTION_RETRYS = 10;

        /// <summary>
        /// connectionResult starts as ConnectionPending and changes only when a connection is
        /// tried. Cancellation is checked before and after each blocking step so a cancel never
        /// starts new work.
        /// </summary>
        public static bool SendRequest(Guid target, bool relayOnly, out P2PConnectionResult connectionResult)
        {
            connectionResult = P2PConnectionResult.ConnectionPending;
            if(RestoreEngine.EngineCanceller.IsCancellationPending)
                return false;
            
            if(!P2PTransportProxy.Instance.IsRegistered)
            {
                LANVADEXLogger.Info(LogKey.Restore, "We are not registered. -- Registering Now.");
                if (RestoreEngine.EngineCanceller.IsCancellationPending)
                    return false;
                P2PTransportProxy.Instance.Register(true);
                // Gives the fresh registration three seconds before a connection is attempted; the
                // wait is given the engine canceller.
                EngineState.WorkWaitSeconds(3, RestoreEngine.EngineCanceller);
            }
            
            if (RestoreEngine.EngineCanceller.IsCancellationPending)
                return false;

            LANVADEXLogger.Debug(LogKey.Restore, string.Format("Sending {0} request to {1}", TransferModeTracker.TransferMode.Mode.ToString(), target));
           
            bool requestSent = false;
            // An empty chunk list stamps TransferComplete with local time and leaves requestSent
            // false. The method still returns false, with connectionResult left at
            // ConnectionPending.
            if (TransferModeTracker.TransferMode.Chunks.Count == 0)
            {
                RestoreNotes.Instance.TransferComplete = DateTime.Now;
                LANVADEXLogger.Warn(LogKey.Restore,
                              "Include list is empty when trying to send just these request. Guess we are done with transfer.");
            }
            else
            {
                requestSent = DoJustThese(target, TransferModeTracker.TransferMode.Chunks, relayOnly, out connectionResult);
            }
            if (requestSent)
            {
                LANVADEXLogger.Debug(LogKey.Restore, "Request sent.");
                return true;
            }

            // After a failed send, re-registers if the transport has lost its registration, unless
            // a cancel is pending.
            if (!P2PTransportProxy.Instance.IsRegistered && !RestoreEngine.EngineCanceller.IsCancellationPending)
            {
                P2PTransportProxy.Instance.Register(true);
            }
            
            return false;
        }

        /// <summary>
        /// Returns the result of SendMessage when the connection opened, and false otherwise.
        /// </summary>
        private static bool DoJustThese(Guid target, List<ChunkDescription> includedList, bool relayOnly, out P2PConnectionResult connectionResult)
        {
            connectionResult = P2PConnectionResult.ConnectionPending;
            if (RestoreEngine.EngineCanceller.IsCancellationPending)
                return false;

            using (var connection = new P2PConnection(target, true, relayOnly ? RelayMode.RelayOnly : RelayMode.Normal, RestoreEngine.EngineCanceller, new []{P2PMessageType.RestoreThese}))
            {
                if (connection.IsConnected && !RestoreEngine.EngineCanceller.IsCancellationPending)
                {
                    // Success here means only that the connection opened. If SendMessage then
                    // fails, the method returns false while connectionResult still says Success.
                    connectionResult = P2PConnectionResult.Success;
                    // The message carries this machine's storage name, the storage name held in
                    // RestoreNotes, the chunk list, the restore request ID and the relay flag.
                    return connection.SendMessage(new RestoreTheseContents
                        (CurrentConfig.Instance.MachineStorageName,
                         RestoreNotes.Instance.MachineStorageName,
                         new ChunkDescriptionList(includedList),
                         RestoreNotes.Instance.RestoreRequestID,
                         relayOnly));

                }

                // Also reached when a cancel arrives after connecting; in that case the logged and
                // returned result is whatever the connection reports.
                LANVADEXLogger.Warn(LogKey.Restore, string.Format("Error opening a connection to {0}, Error: {1}", target, connection.ConnectionResult));
                connectionResult = connection.ConnectionResult;
                return false;
            }
            
        }
    }
}
