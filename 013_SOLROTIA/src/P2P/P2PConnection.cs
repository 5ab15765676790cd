/*
 * Wraps one connection to a remote peer, opened through the shared P2PTransportProxy instance, and
 * records every send in SendPackagesStatsAggregator. The constructor waits while bandwidth testing
 * runs, then opens the connection if the transport is registered and allocates a stat key.
 * SendMessage passes bytes to the transport, times the call, and reports success (bytes, dropped
 * packets, start and end) or failure to the aggregator. A failed send closes the connection and
 * clears IsConnected, so later sends return false at once. Dispose closes a live connection and
 * drops a stat that never recorded a valid interval, while a pending cancellation cuts most steps
 * short.
 */
using System;
using System.Net.Sockets;
using SOLROTIA.Common.Threading;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Logging;
using SOLROTIA.P2P.Stats;

namespace SOLROTIA.P2P
{
    /// <summary>
    /// Facilitiates communicating with a remote peer - hands off to transport layer as necessary
    /// </summary>
    public class P2PConnection : CancellableObject, IDisposable
    {
        #region Public Properties

        /// <summary>
        /// Holds the target Guid in string form, which is the key passed to every proxy call.
        /// </summary>
        public string TargetPeer { get; private set; }

        /// <summary>
        /// Set to SRServerConnectionBroken when the transport is not registered, and left at its
        /// default when cancellation is already pending before OpenConnection.
        /// </summary>
        public P2PConnectionResult ConnectionResult { get; private set; }

        /// <summary>
        /// Set true only on ConnectionSucceeded and cleared by a failed send; it gates SendMessage
        /// and the close in Dispose.
        /// </summary>
        public bool IsConnected { get; private set; }

        #endregion

        #region private fields

        // if this has value assigned to it then the stat was created for 
        // this instance of the p2p connection
        private Guid StatCollectionKey;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new P2P Connection to the target peer
        /// for the given message types
        /// </summary>
        /// <param name="noImcomingLimit">if true, then the other peer will not be counted
        /// towards the incoming peer limit</param>
        /// <param name="relayMode">relay mode</param>
        public P2PConnection(Guid targetPeer, bool noImcomingLimit, RelayMode relayMode, OperationCanceller oc, params P2PMessageType[] types)
            : base(oc)
        {
            // The connection is opened inside the constructor, so callers must check IsConnected
            // or ConnectionResult before sending.
            Connect(targetPeer, noImcomingLimit, relayMode, types);
        }

        private void Connect(Guid targetPeer, bool noImcomingLimit, RelayMode relayMode, params P2PMessageType[] types)
        {
            // The loop condition checks only the testing flag, and each pass waits five seconds
            // through EngineState.WorkWaitSeconds with the canceller.
            while (P2PTransportProxy.Instance.BWTestingInProgress)
            {
                LANVADEXLogger.Debug(
                    P2PLogKeys.BWTesting, "Sleeping while we wait for BW Testing in progress");
                EngineState.WorkWaitSeconds(5, Canceller);
            }

            // Guid.Empty means "no stat allocated", which Dispose tests before touching the
            // aggregator.
            StatCollectionKey = Guid.Empty;


            TargetPeer = targetPeer.ToString();
            if (P2PTransportProxy.Instance.IsRegistered)
            {
                if (IsCancellationPending)
                {
                    return;
                }
                ConnectionResult = P2PTransportProxy.Instance.OpenConnection(TargetPeer, noImcomingLimit, relayMode, types);
                if (ConnectionResult == P2PConnectionResult.ConnectionSucceeded)
                {
                    IsConnected = true;
                    // Returning here happens before the stat is allocated, so StatCollectionKey
                    // stays Guid.Empty.
                    if (IsCancellationPending)
                    {
                        return;
                    }
                    LANVADEXLogger.Debug(P2PLogKeys.P2PConnection, "Opened connection to " + targetPeer);
                }

                // a new stat might still be created if the connect failed
                StatCollectionKey = SendPackagesStatsAggregator.Instance.AddNewSendStat(new SendPackagesStat()); 
                return;
            }

            // Reached only when the transport proxy is not registered.
            ConnectionResult = P2PConnectionResult.SRServerConnectionBroken;
        }

        #endregion

        #region IDisposable implementation
        
        public void Dispose()
        {
            // Under pending cancellation Dispose neither closes the connection nor removes the
            // stat.
            if (IsCancellationPending)
            {
                return;
            }

            if (IsConnected)
            {
                LANVADEXLogger.Debug(P2PLogKeys.P2PConnection, string.Format("Closing connection to {0}", TargetPeer));
                P2PTransportProxy.Instance.CloseConnection(TargetPeer, false);
            }

            // Removes the stat only if no successful send made its StartTime earlier than its
            // EndTime. A stat that did record a valid interval is left for the aggregator's
            // ResetStats after upload. A key already removed by UpdateFailure is harmless here,
            // because Dictionary.Remove just returns false.
            if (StatCollectionKey != Guid.Empty && !SendPackagesStatsAggregator.Instance.IsStatValid(StatCollectionKey))
            {
                SendPackagesStatsAggregator.Instance.RemoveStat(StatCollectionKey);
            }
        }
        
        #endregion

        #region Public Methods

        public bool SendMessage (P2PMessageContents contents)
        {
            byte[] msg = contents.GetObjectBytes();
            // Sends the whole serialized array, so the length is the array length.
            return SendMessage(msg, msg.Length);
        }
        
        /// <summary>
        /// Send the given message bytes
        /// </summary>
        public bool SendMessage(byte[] message, int length)
        {
            // Returns false without recording any success or failure stat.
            if(!IsConnected || IsCancellationPending)
            {
                return false;
            }

            // record success status
            bool sendResult = false;
            int sendingRate = 0;
            int droppedPackets = 0;
            // Captured before the transport call, so the recorded interval covers the time spent
            // in SendData.
            var start = DateTime.Now;

            try
            {
                sendResult = P2PTransportProxy.Instance.SendData(message, length, TargetPeer, out sendingRate, out droppedPackets);
            }
            catch (Exception e)
            {
                // An exception counts as a failed send, because sendResult stays false.
                LANVADEXLogger.Error(
                    P2PLogKeys.P2PConnection, 
                    String.Format("Error while sending message. Peer: {0}", TargetPeer), e, true);
            }

            // Cancellation after the send skips both the close and all stat updates.
            if(IsCancellationPending)
            {
                return false;
            }

            if(!sendResult)
            {
                if(IsConnected)
                {
                    LANVADEXLogger.Debug(P2PLogKeys.P2PConnection, string.Format("send failed, Closing connection to {0}", TargetPeer));
                    if(IsCancellationPending)
                    {
                        return false;
                    }

                    // Passes true here, while Dispose passes false for the same call.
                    P2PTransportProxy.Instance.CloseConnection(TargetPeer, true);
                }

                // Deletes the whole stat entry, so any later AddStats for this key would be
                // ignored.
                SendPackagesStatsAggregator.Instance.UpdateFailure(StatCollectionKey);
                IsConnected = false;
            }
            else
            {
                // The message length, not the array size, is counted as the bytes sent.
                SendPackagesStatsAggregator.Instance.UpdateSuccess(
                    StatCollectionKey, length, droppedPackets, start, DateTime.Now);
            }

            return sendResult;
        }
        #endregion
    }
}
