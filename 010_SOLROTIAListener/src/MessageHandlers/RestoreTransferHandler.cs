/*
 * Replies to any message it handles by opening an outbound-only connection back to the sender and
 * sending a CancelRestore that names this machine. If the connection fails, nothing is sent.
 */
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;

namespace SOLROTIA.Listener.MessageHandlers
{
    class RestoreTransferHandler:CancellableObject, IMessageHandler
    {
        public RestoreTransferHandler(OperationCanceller threadCanceller)
            : base(threadCanceller)
        {
        }

        public void Handle(P2PMessageContents contents)
        {
            using (var conn = new P2P.P2PConnection(contents.SenderName, true, RelayMode.OutboundOnly, Canceller, new[] { P2P.P2PMessageType.CancelRestore }))
            {
                if (conn.IsConnected)
                    conn.SendMessage(new CancelRestoreContents(CurrentConfig.Instance.MachineStorageName));
            }
        }
    }
}
