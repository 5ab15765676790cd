/*
 * Handles an erased-ahead message by resetting the RSV state for the sending machine through
 * StorageMachinesHelper, using the handler's canceller.
 */
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Frags;
using SOLROTIA.P2P.Message.Contents;

namespace SOLROTIA.Listener.MessageHandlers
{
    class ErasedAheadHandler : CancellableObject, IMessageHandler
    {
        public ErasedAheadHandler(OperationCanceller threadCanceller)
            : base(threadCanceller)
        {
        }

        public void Handle(P2PMessageContents contents)
        {
            StorageMachinesHelper.ResetRSV(contents.SenderName, Canceller);
        }
    }
}
