using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.P2P;

// RSV - Rebuild Sourced frags DataBase

namespace SOLROTIA.Maintenance.DatabaseRecovery.SourcedFrags
{
    // Handles receiving messages from storage machines.
    class RSVListener
    {

        private readonly RSVPeerTracker PeerTracker;

        public RSVListener(RSVPeerTracker peerTracker)
        {
            PeerTracker = peerTracker;
        }

        /// <summary>
        /// This must run before any request goes out so that RSVResponse messages are accepted. The
        /// rebuilder calls it from DoStartupWork.
        /// </summary>
        public void Register()
        {
            P2PTransportProxy.Instance.Register(true);
            P2PTransportProxy.Instance.AddAcceptedMessageTypes(new[] { P2PMessageType.RSVResponse });

            P2PTransportProxy.Instance.Events.RecvRSVResponse += Events_RecvRSVResponse;
        }

        public void Close()
        {
            // Removes every event subscription on the shared proxy, not only this handler, and
            // then closes the proxy.
            P2PTransportProxy.Instance.Events.RemoveEventSubscriptions();
            P2PTransportProxy.Instance.Close();
        }
        /// <summary>
        /// Event handler when a response is received.  This is essentially a producer.
        /// </summary>
        private void Events_RecvRSVResponse(object sender, P2P.Message.P2PMessageRecvEventArgs e)
        {
            // Only RSVResponse is accepted, so the contents are cast directly. Each response frees
            // the sender's pending slot and stores its frag descriptions.
            RSVResponseContents response = (RSVResponseContents)e.MessageContents;

            PeerTracker.UpdateResponseReceived(response.SenderName, response.StoredFragDescriptions);
        }

    }
}
