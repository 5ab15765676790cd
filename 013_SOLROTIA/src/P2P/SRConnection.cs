/*
 * Keeps the client's link to the signalling server: it sends and receives the offer and answer
 * packets that set up peer connections, and pings the server to keep the link alive. Outgoing
 * offers wait in one list until their matching answer arrives. Accepted incoming offers go into
 * another list, which TooManyIncomingConnections counts. A one-shot timer drives the keep-alive
 * check and re-arms itself after each run until it is stopped on close or disconnect. Packets go
 * out through the inherited protcolHandler and come in through the ISRPacketHandler callbacks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Timers;
using System.Threading;
using SOLROTIA.P2P.SRProtocol;

namespace SOLROTIA.P2P
{
    public class SRConnection : BaseConnection,ISRPacketHandler
    {
        List<RemotePeer> outgoingPeerList = new List<RemotePeer>();
        List<RemotePeer> incomingPeerList = new List<RemotePeer>();

        System.Timers.Timer keepAliveTimer = new System.Timers.Timer(Globals.KeepAliveInterval);
        /// <summary>
        /// Set under the timer lock; once true, DoKeepAlive no longer restarts the timer.
        /// </summary>
        bool keepAliveStopped = false;
        /// <summary>
        /// Counts of offers received and answers sent, only written into log lines.
        /// </summary>
        int offerRecved = 0;
        int answerSent = 0;

        public SRConnection()
        {
            // With AutoReset off the timer fires once per start, so DoKeepAlive decides whether
            // another check follows; setting Enabled starts the first 30 s wait.
            keepAliveTimer.AutoReset = false;
            keepAliveTimer.Enabled = true;
            keepAliveTimer.Elapsed += new System.Timers.ElapsedEventHandler(DoKeepAlive);
        }

        public override void CloseConnection()
        {
            if (keepAliveTimer != null)
            {
                StopKeepAlive();
            }

            base.CloseConnection();
        }

        /// <summary>
        /// Stops the keep-alive timer for good; DoKeepAlive does not start it again.
        /// </summary>
        void StopKeepAlive()
        {
            lock (keepAliveTimer)
            {
                keepAliveStopped = true;
                keepAliveTimer.Stop();
            }
        }

        /// <summary>
        /// Remove from incoming list.
        /// </summary>
        /// <remarks>
        /// Called when the peer is Closed.
        /// </remarks>
        /// <param name="rp"></param>
        public void RemoveFromIncomingList(RemotePeer rp)
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "RemoveFromIncomingList peer " + rp.PeerID);
            incomingPeerList.Remove(rp);
        }

        public void RemoveFromOutgoingList(RemotePeer rp)
        {
            lock (outgoingPeerList)
                outgoingPeerList.Remove(rp);
        }

        /// <summary>
        /// Counts only listed incoming peers of the same kind as the request, backup transfer or
        /// not, and compares that count with the limit for that kind; with a limit of N, this
        /// returns true once N such peers are listed.
        /// </summary>
        public bool TooManyIncomingConnections(bool isBackupTransfer)
        {
            int cnt = 0;

            foreach (RemotePeer rp in incomingPeerList)
            {
                if (rp.IsBackupTransfer && isBackupTransfer)
                {
                    cnt++;
                }
                else if (!rp.IsBackupTransfer && !isBackupTransfer)
                {
                    cnt++;
                }
            }

            if (isBackupTransfer)
            {
                return (cnt >= P2PConstants.MaxIncomingTransferConnection);
            }
            else
            {
                return (cnt >= P2PConstants.MaxIncomingOtherConnections);
            }
        }

        public bool SendOffer(RemotePeer remotePeer,Guid peer, bool incomingLimit, RelayMode relayMode, IPEndPoint outsideAddress, P2PMessageType[] messagesToSend)
        {
            OfferPacket packet = new OfferPacket();

            packet.IncomingLimit = incomingLimit;
            packet.ForceRelay = relayMode;
            packet.MessageTypesToSend = messagesToSend;

            InitExchangePacket(packet, outsideAddress, peer, remotePeer.ConnectionID);

            // Add to outgoingPeerList so can route the answer properly. The lock holds OnAnswer
            // back until the peer is listed, because on a fast link the answer can come in before
            // the send returns.
            lock (outgoingPeerList)
            {
                protcolHandler.SendPacket(packet);

                // SendPacket fills SeqNo for packets whose IsResponse is false, so the number is
                // read only after the send; OnAnswer matches answers by this number and the
                // sender's ID.
                remotePeer.OfferSeqNo = packet.SeqNo;
                outgoingPeerList.Add(remotePeer);
            }

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRConnection::SendOffer " + offerRecved + " " + answerSent + " " + packet.ToString());

            return true;
        }

        /// <summary>
        /// Fills the fields shared by offers and answers: the two user IDs, this side's outside
        /// address, and the NAT type and send-first flag kept in P2PController.
        /// </summary>
        private void InitExchangePacket(ExchangePacket pkt, IPEndPoint outsideAddress, Guid peer, int connID)
        {
            pkt.ToUserId = peer;
            pkt.FromUserId = userName;
            pkt.MyAddress = outsideAddress;
            pkt.MyNatType = P2PController.MyNatType;
            pkt.NeedToSendFirst = P2PController.NeedToSendFirst;
            pkt.ConnectionID = connID;
        }

        /// <summary>
        /// The answer carries the offer's sequence number so the offering side can match it to its
        /// pending peer.
        /// </summary>
        public bool SendAnswer(int seqNo, Guid peer, P2PConnectionResult result, IPEndPoint outsideAddress, bool bForceRelay, int connID)
        {
            AnswerPacket ansPacket = new AnswerPacket();

            ansPacket.Result = result;
            ansPacket.ForceRelay = bForceRelay;
            ansPacket.SeqNo = seqNo;

            InitExchangePacket(ansPacket, outsideAddress, peer, connID);

            Interlocked.Increment(ref answerSent);

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRConnection::SendAnswer "+offerRecved+" "+answerSent+" " + ansPacket.ToString());

            return protcolHandler.SendPacket(ansPacket);
        }

        #region ProtocolFromSRS
        /// <summary>
        /// Finds the pending peer whose offer sequence number and user ID both match, takes it off
        /// the outgoing list, and hands it the answer outside the lock. An answer with no match is
        /// dropped.
        /// </summary>
        public void OnAnswer(AnswerPacket pkt)
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRConnection::OnAnswer " + offerRecved + " " + answerSent + " " + pkt.ToString());

            RemotePeer rp = null;

            lock (outgoingPeerList)
                foreach (RemotePeer r in outgoingPeerList)
                {
                    if (r.OfferSeqNo == pkt.SeqNo && r.PeerID == pkt.FromUserId)
                    {
                        rp = r;
                        outgoingPeerList.Remove(r);
                        break;
                    }
                }

            if (rp != null)
            {
                rp.OnAnswer(pkt);
            }
        }

        /// <summary>
        /// Lets P2PController decide whether to accept. A refusal is answered at once with the
        /// reason. An accepted offer gets a new RemotePeer, relayed if the controller asked for it,
        /// which joins the incoming list before it handles the offer.
        /// </summary>
        public void OnOffer(OfferPacket pkt)
        {
            Interlocked.Increment(ref offerRecved);

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRConnection::OnOffer " + offerRecved + " " + answerSent + " " + pkt.ToString());

            bool forceRelay = false;
            P2PConnectionResult result = P2PController.CheckToAcceptPeer(pkt, out forceRelay);
            if (result != P2PConnectionResult.ConnectionSucceeded)
            {
                RejectIncomingPeer(pkt.FromUserId, result, pkt.SeqNo);
                return;
            }

            RemotePeer rp = new RemotePeer(forceRelay);
            incomingPeerList.Add(rp);
            rp.OnOffer(pkt);
        }

        /// <summary>
        /// Sends an answer carrying only the user IDs, the reason and the offer's sequence number;
        /// no address, NAT type or connection ID is filled in.
        /// </summary>
        private void RejectIncomingPeer(Guid peerUserId, P2PConnectionResult reason, int seqNo)
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "reject " + peerUserId.ToString() + " reason: " + reason.ToString());

            AnswerPacket ansPacket = new AnswerPacket();
            ansPacket.FromUserId = P2PController.UserName;
            ansPacket.ToUserId = peerUserId;
            ansPacket.Result = reason;

            ansPacket.SeqNo = seqNo;

            Interlocked.Increment(ref answerSent);

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRConnection::SendAnswer " + offerRecved + " " + answerSent + " " + ansPacket.ToString());

            protcolHandler.SendPacket(ansPacket);
        }

        #endregion ProtocolFromSRS

        /// <summary>
        /// Stops the keep-alive timer for good and marks the client as no longer registered with
        /// the server.
        /// </summary>
        public override void OnDisconnect()
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRConnection::OnDisconnect");

            StopKeepAlive();

            P2PController.IsRegistered = false;
        }

        /// <summary>
        /// Sends a keep-alive when nothing has gone out for more than 30 s. More than 180 s without
        /// received data counts as a lost link, which runs OnDisconnect and leaves the timer
        /// stopped. Otherwise the timer starts again, under the same lock as StopKeepAlive, so a
        /// late restart can't undo a stop.
        /// </summary>
        protected void DoKeepAlive(object sender, System.Timers.ElapsedEventArgs e)
        {

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRConnection::DoKeepAlive");

            if (protcolHandler.SecondsSinceLastSend > 30)
            {
                protcolHandler.SendKeepAliveMsg();
            }

            if (protcolHandler.SecondsSinceLastRecv > 180)
            {
                OnDisconnect();
                return;
            }

            lock (keepAliveTimer)
            {
                if (!keepAliveStopped)
                {
                    keepAliveTimer.Start();
                }
            }
        }

        /// <summary>
        /// Logs, for the incoming list and then the outgoing list, how many peers it holds, how
        /// many of them are backup transfers, and each peer's debug string.
        /// </summary>
        public void DebugIncomingList()
        {
            string list = " count: " + incomingPeerList.Count;
            int btcount = 0;
            foreach (RemotePeer rp in incomingPeerList)
            {
                list += rp.DebugString();
                btcount += rp.IsBackupTransfer ? 1 : 0;
            }

            list = "DebugIncomingList bt Count: " + btcount + list;

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, list);

            list = " count: " + outgoingPeerList.Count;
            btcount = 0;
            foreach (RemotePeer rp in outgoingPeerList)
            {
                list += rp.DebugString();
                btcount += rp.IsBackupTransfer ? 1 : 0;
            }

            list = "DebugOutgoingList bt Count: " + btcount + list;

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, list);

        }
    }
}
