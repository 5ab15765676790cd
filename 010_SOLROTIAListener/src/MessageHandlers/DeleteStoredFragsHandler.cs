/*
 * Removes frags a peer asked this machine to delete. It logs the sender, then passes the sender,
 * this machine's storage name and the listed frag descriptions to a StorageCleaner built once with
 * the handler's canceller.
 */
using System.Collections.Generic;
using System.Linq;

using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Packaging;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Logging;
using SOLROTIA.P2P.Message;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Shared.Exceptions;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Storage;
using SOLROTIA.Storage.Writers;

using SOLROTIA.IO;

namespace SOLROTIA.Listener.MessageHandlers
{
    class DeleteStoredFragsHandler : CancellableObject, IMessageHandler
    {
        private readonly StorageCleaner cleaner;
        public DeleteStoredFragsHandler(OperationCanceller threadCanceller)
            : base(threadCanceller)
        {
            cleaner = new StorageCleaner(Canceller);
        }
        public void Handle(P2PMessageContents contents)
        {
            LANVADEXLogger.Debug(LogKey.BackupRestoreReceive_InvalidPackage,
                                 "Deleting frags from storage to remove duplicates. " + contents.SenderName);

            // The cast to List<FragDescription> needs the descriptions to be a List at run time;
            // any other collection type throws InvalidCastException.
            cleaner.Remove(contents.SenderName, Config.CurrentConfig.Instance.MachineStorageName, (List<FragDescription>)((DeleteStoredFragsContents)contents).StoredFragDescriptions);
        }
    }
}
