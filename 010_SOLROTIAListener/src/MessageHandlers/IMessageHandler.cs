/*
 * Contract for handlers that act on one received P2P message.
 */
using SOLROTIA.P2P.Message.Contents;

namespace SOLROTIA.Listener.MessageHandlers
{
    interface IMessageHandler
    {
        void Handle(P2PMessageContents contents);
    }
}
