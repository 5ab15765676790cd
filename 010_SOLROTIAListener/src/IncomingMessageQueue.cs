/*
 * Runs incoming peer messages one at a time on a below-normal-priority worker thread. Each message
 * goes to the handler registered for its type. The base queue holds up to ten items. On overflow,
 * the extra message is written as a file to the drive with the most free space; when the queue
 * starves, cached files are read back, deleted and queued again. isOverflowOnDisk, guarded by
 * overflowSyncRoot, lets a starved queue skip the directory scan after a scan finds nothing, until
 * the next overflow sets it again. A corrupt client database reported by a handler is passed on
 * through OnCorruptClientDatabase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Listener.MessageHandlers;
using SOLROTIA.Logging;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.P2P;
using SOLROTIA.IO.Persistence;

using SOLROTIA.IO;
using SOLROTIA.Common.Drive;

namespace SOLROTIA.Listener
{
    internal class IncomingMessageQueue : QueuedThread<P2PMessageContents>
    {
        /// <summary>
        /// Capacity handed to the base queue; messages past it reach the overflow handler below and
        /// are spilled to disk.
        /// </summary>
        const int MaxQueueSize = 10;

        readonly Dictionary<P2PMessageType, IMessageHandler> handlers;

        public event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;

        /// <summary>
        /// Starts true so the first starvation scans the drives and picks up any files already left
        /// there.
        /// </summary>
        bool isOverflowOnDisk = true;
        object overflowSyncRoot = new object();
        public IncomingMessageQueue(OperationCanceller oc)
            : base("Incoming message handler", ThreadPriority.BelowNormal, MaxQueueSize, oc)
        {
            handlers = GetHandlers();
            OnQueueOverflow += new EventHandler<QueueOverflowArgs<P2PMessageContents>>(IncomingMessageQueue_OnQueueOverflow);
            OnQueueStarved += new EventHandler<EventArgs>(IncomingMessageQueue_OnQueueStarved);
        }

        /// <summary>
        /// Under the overflow lock, loads cached messages from each drive's remote-incoming
        /// directory and deletes each file once queued. The counter is tested before it increments,
        /// so one drive can yield six files: after the sixth file the test 5 &gt;= 5 breaks. If
        /// nothing was found, the flag is cleared so later starvations skip the scan.
        /// </summary>
        void IncomingMessageQueue_OnQueueStarved(object sender, EventArgs e)
        {
            lock (overflowSyncRoot)
            {
                if (isOverflowOnDisk)
                {
                    int getMsgThusFar = 0;

                    //load 5 messages from disk
                    foreach (LifeboatDrive ld in LocalMachine.LifeboatDrives)
                    {
                        if (getMsgThusFar >= 5)
                            break;

                        // Only names ending in ".incomingmessage" are taken, which is the
                        // extension the overflow handler writes.
                        var incomingMessages = Directory.GetFiles(ld.BackupRemoteIncomingDir(Config.CurrentConfig.Instance.MachineStorageName), "*.incomingmessage");

                        foreach (string incomingMessage in incomingMessages)
                        {
                            AddToQueue(CachedMessage.GetMessageFromDisk(incomingMessage));
                            // Deleting right after queueing keeps the same file from being loaded
                            // again on the next starvation.
                            File.Delete(incomingMessage);

                            if (getMsgThusFar++ >= 5)
                                break;
                        }
                    }

                    //found no messages, try again later
                    if (getMsgThusFar == 0)
                        isOverflowOnDisk = false;
                }
            }
        }
        /// <summary>
        /// Saves the overflowing message under a new Guid, with its type number in the name so
        /// GetMessageFromDisk can rebuild the right class. It then sets the flag so the next
        /// starvation reads it back.
        /// </summary>
        void IncomingMessageQueue_OnQueueOverflow(object sender, QueueOverflowArgs<P2PMessageContents> e)
        {
            lock (overflowSyncRoot)
            {
                //save it to disk, to load later
                string dir = new LifeboatDrive(MostFreeDrive.GetBest()).BackupRemoteIncomingDir(Config.CurrentConfig.Instance.MachineStorageName);
                string incomingMessage = CachedMessage.GetPath(Guid.NewGuid(), e.TheOverFlow.MessageType, "incomingmessage");

                e.TheOverFlow.SaveToDisk(IO.Path.Combine(dir, incomingMessage));

                isOverflowOnDisk = true;
            }
        }


        #region WorkerThread
        /// <summary>
        /// A message type with no registered handler is logged as a warning and dropped. Only
        /// CorruptClientDatabaseException is caught here; any other exception from a handler leaves
        /// this method.
        /// </summary>
        protected override void DoWorkForSingleItem(P2PMessageContents workItem)
        {
            if (handlers.ContainsKey(workItem.MessageType))
            {
                try
                {
                    handlers[workItem.MessageType].Handle(workItem);
                }
                catch (CorruptClientDatabaseException e)
                {
                    if (OnCorruptClientDatabase != null)
                        OnCorruptClientDatabase(this, new CorruptClientDBEventArgs(e));
                }
            }
            else
                LANVADEXLogger.Warn(LogKey.MessageHandler_UnknownType, "Unknown p2p message type in incoming message processor.");
        }

        /// <summary>
        /// Builds one handler instance per type, each sharing the queue's canceller, so cancelling
        /// the queue also cancels work in progress in the handlers.
        /// </summary>
        Dictionary<P2PMessageType, IMessageHandler> GetHandlers()
        {
            Dictionary<P2PMessageType, IMessageHandler> toReturn = new Dictionary<P2PMessageType, IMessageHandler>();

            toReturn.Add(P2PMessageType.BackupTransfer, new BackupTransferHandler(Canceller));
            toReturn.Add(P2PMessageType.RSVRequest, new RSVRequestHandler(Canceller));
            toReturn.Add(P2PMessageType.ErasedAhead, new ErasedAheadHandler(Canceller));
            toReturn.Add(P2PMessageType.RSVResponse, new RSVResponseHandler(Canceller));
            toReturn.Add(P2PMessageType.DeleteStoredFrags, new DeleteStoredFragsHandler(Canceller));
            toReturn.Add(P2PMessageType.RestoreTransfer, new RestoreTransferHandler(Canceller));

            return toReturn;
        }
        #endregion
    }
}
