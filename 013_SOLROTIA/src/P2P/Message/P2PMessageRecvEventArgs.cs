/*
 * Event arguments that carry the already-parsed contents of a received message to its handlers.
 */
using System;
using SOLROTIA.P2P.Message.Contents;

namespace SOLROTIA.P2P.Message
{
    public class P2PMessageRecvEventArgs : EventArgs
    {
        public readonly P2PMessageContents MessageContents;

        public P2PMessageRecvEventArgs(P2PMessageContents contents)
        {
            MessageContents = contents;
        }
    }
}
