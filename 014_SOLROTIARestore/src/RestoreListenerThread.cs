/*
 * Runs the restore side of peer-to-peer transfer as a repeating background pass. The first pass
 * registers with the P2P transport, subscribes to its restore messages and starts two static
 * worker queues. Later passes check transfer health and upload transfer statistics, and every pass
 * ends with a wait of about two minutes. Incoming restore-transfer messages go to the frag saver
 * queue when it is empty and to the package saver queue otherwise, and the results of both queues
 * are re-raised as FragsReceived and PackageReceived. The TransferMonitor is used by the loop and
 * by the message handlers, so SetMonitor must be called before Start.
 */
using System;
using System.Threading;
using SOLROTIA.Common.Services;
using SOLROTIA.ControlServer;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Shared;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Restore.Workers;
using SOLROTIA.Common;
using System.Collections.Generic;
using SOLROTIA.Restore.EngineEvents;
using SOLROTIA.Restore.Notes;
using SOLROTIA.Operations;
using SOLROTIA.FileSystem;
using SOLROTIA.Restore.Status;
using SOLROTIA.Common.Events;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.P2P.Stats;
using SOLROTIA.Config;
using SOLROTIA.P2P.Message;
using SOLROTIA.Shared.Stats;

namespace SOLROTIA.Restore
{
    class RestoreListenerThread: RestoreThreadBase
    {
        /// <summary>
        /// Null until SetMonitor is called; Run, CommunicationDormantMinutes and the P2P message
        /// handlers all dereference it.
        /// </summary>
        internal TransferMonitor Monitor;

        /// <summary>
        /// Starts true from _isStartUp and is cleared by Run after its setup pass, so setting it
        /// back to true makes the next pass repeat the subscriptions and queue starts.
        /// </summary>
        public bool IsStartUp
        {
            get
            {
                return _isStartUp;
            }

            set { _isStartUp = value; }
        }

        public int CommunicationDormantMinutes
        {
            // Whole minutes since the monitor's last successful communication, truncated by the
            // int cast: 2.9 minutes gives 2.
            get { return (int)DateTime.Now.Subtract(this.Monitor.LastSuccessfulCommunication).TotalMinutes; }
        }

        protected override string ThreadName
        {
            get { return "Restore Listener"; }
        }

        public RestoreListenerThread()
            : base()
        {
        }

        /// <summary>
        /// Each call installs a fresh TransferMonitor in place of the previous one.
        /// </summary>
        public void SetMonitor()
        {
            this.Monitor = new TransferMonitor();
        }

        #region Start-Up Frag Sender and Receiver Thread

        /// <summary>
        /// Handlers are attached before Start, so completions of the first work items are already
        /// observed; both queues are static, so they are shared by every instance of this class.
        /// </summary>
        private void StartFragReceiverQueue()
        {
            // initialize frag saver queue
            FragSaverQueue.WorkComplete += new EventHandler<WorkCompleteEventArgs<PackageReceiverResult>>(FragSaverQueue_WorkComplete);
            FragSaverQueue.Start();

            // initialize package saver queue
            PackageSaverQueue.WorkComplete += new EventHandler<WorkCompleteEventArgs<PackageSaverResult>>(PackageSaverQueue_WorkComplete);
            PackageSaverQueue.Start();
        }

        #endregion
 
        #region Run
        /// <summary>
        /// Called repeatedly by the base loop; one pass is either setup or a health and stats
        /// check, followed by the two-minute wait.
        /// </summary>
        protected override void Run()
        {
            if (RestoreEngine.EngineCanceller.IsCancellationPending == true)
                return;

            // Only passes made while IsStartUp is set wait 5 seconds before touching the
            // transport.
            if (IsStartUp)
                EngineState.WorkWaitSeconds(5, RestoreEngine.EngineCanceller);

            #region Initialize p2p interface registration

            //Register p2p interface
            if (P2PTransportProxy.Instance.IsRegistered == false)
            {
                // Registration is skipped when the shared proxy is already registered; the
                // accepted types are exactly the three messages handled below, and a 3-second wait
                // follows before subscribing.
                P2PTransportProxy.Instance.Register(true);
                P2PTransportProxy.Instance.SetAcceptedMessageTypes(new P2PMessageType[] { P2PMessageType.RestoreTransfer, P2PMessageType.RestoreTransferComplete, P2PMessageType.StoredFrags });
                EngineState.WorkWaitSeconds(3, RestoreEngine.EngineCanceller);
            }

            #endregion

            #region Start sender and receiver queues
            
            //Start the frag complete processor threads
            if (this.IsStartUp)
            {
                P2PTransportProxy.Instance.Events.RecvRestoreTransfer += new EventHandler<P2P.Message.P2PMessageRecvEventArgs>(Events_RecvRestoreTransfer);
                P2PTransportProxy.Instance.Events.RecvRestoreTransferComplete += new EventHandler<P2P.Message.P2PMessageRecvEventArgs>(Events_RecvRestoreTransferComplete);
                P2PTransportProxy.Instance.Events.RecvStoredFrags += new EventHandler<P2P.Message.P2PMessageRecvEventArgs>(Events_RecvStoredFrags);
                // A peer reporting that it has no restore request record is passed straight to the
                // monitor by sender name.
                P2PTransportProxy.Instance.Events.RecvNoOriginalRestoreRequest += (s, e) => Monitor.PeerNoRestoreRequestRecord(e.MessageContents.SenderName);
                // A restart request from the transport ends the whole process through
                // Instance_NeedToRestart.
                P2PTransportProxy.Instance.NeedToRestart += new EventHandler<EventArgs>(Instance_NeedToRestart);
                this.StartFragReceiverQueue();

                // Cleared before InitializeTransfer, so if InitializeTransfer throws, the base
                // loop logs it and later passes take the health-check branch instead of repeating
                // setup.
                this.IsStartUp = false;

                this.Monitor.InitializeTransfer();
            }
            else
            {
                // Health is checked only when the frag saver has at most one pending item and the
                // package saver has nothing working: 1 pending and 0 working passes, while 2
                // pending is skipped.
                if (FragSaverQueue.PendingCount < 2 && PackageSaverQueue.WorkingCount ==0)
                {
                    this.Monitor.CheckTransferHealth();
                }
                // Called on every non-startup pass; UploadTransferStats itself returns early until
                // its interval has elapsed.
                UploadTransferStats();
            }
                        
            #endregion

            #region Wait extended time period (or until PendingThread Coordination message is received)

            //Wait till next scan cycle
            for (int i = 0; i < 20; i++)
            {
                // Cancellation is checked before each of the 20 six-second waits, 120 seconds in
                // total.
                if (RestoreEngine.EngineCanceller.IsCancellationPending == true)
                    return;

                EngineState.WorkWaitSeconds(6, RestoreEngine.EngineCanceller);
            }

            #endregion
        }

        void Instance_NeedToRestart(object sender, EventArgs e)
        {
            // Kill ends the process immediately, so neither the base loop's exit nor UnhookEvents
            // runs.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        #endregion

        /// <summary>
        /// The signature takes a state object for use as a callback; the state is ignored.
        /// </summary>
        void SetServicesInRestoreMode(object state)
        {
            ServiceOperations.StopBackupService();
        }

        void Events_RecvRestoreTransferComplete(object sender, P2PMessageRecvEventArgs e)
        {
            try
            {
                // A failed cast or any other exception is logged here rather than propagated back
                // into the transport's event dispatch.
                RestoreTransferCompleteContents messageContents = (RestoreTransferCompleteContents)e.MessageContents;

                LANVADEXLogger.Debug(LogKey.RestoreThreadListenerActivity, String.Format("Restore Transfer complete received from {0} ", messageContents.SenderName.ToString()));

                Monitor.PeerTransferComplete(messageContents.SenderName );

                // With no PeerTransferComplete subscriber, no event args are built.
                if (PeerTransferComplete != null)
                    OnPeerTransferComplete(new PeerTransferCompleteEventArgs(messageContents.SenderName.ToString()));
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreThreadListenerActivity, "Exception in Receive Transfer Complete Event Handler", ex);
            }
        }

        void Events_RecvRestoreTransfer(object sender, SOLROTIA.P2P.Message.P2PMessageRecvEventArgs e)
        {
            try
            {
                // ignore pending restore messages when restore is complete
                if (RestoreNotes.Instance.IsTransferComplete || RestoreEngine.EngineCanceller.IsCancellationPending)
                    return;

                // A message of any other contents type fails this cast and ends in the catch
                // below.
                RestoreTransferContents messageContents = (RestoreTransferContents)e.MessageContents;

                LANVADEXLogger.Debug(LogKey.RestoreThreadListenerActivity, FragSaverQueue.PendingCount + 
                    " Items in the Frag Saver Queue " + 
                    PackageSaverQueue.PendingCount + 
                    " Items in the Package Saver Queue" );

                // The frag saver takes a message only when its queue is empty; with one or more
                // pending, for example PendingCount 1, the message goes to the package saver
                // instead.
                if (FragSaverQueue.PendingCount < 1)
                {
                    FragSaverQueue.AddToQueue(messageContents);
                }
                else
                {
                    PackageSaverQueue.AddToQueue(messageContents);
                }

                // Reached only after the message was queued; an exception above skips recording it
                // as a successful message.
                Monitor.LogSucessfulMessageFromPeer();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreThreadListenerActivity, "Exception in Receive Transfer Event Handler", ex);
            }
        }
        
        public event EventHandler<FragsUnpackedEventArgs> FragsReceived;

        private void OnFragsReceived(FragsUnpackedEventArgs e)
        {
            OnEvent<FragsUnpackedEventArgs>(FragsReceived, e);
        }

        /// <summary>
        /// Forwards the frags from the frag saver result; with no FragsReceived subscriber the
        /// result is dropped and only an error is logged.
        /// </summary>
        void FragSaverQueue_WorkComplete(object sender, WorkCompleteEventArgs<PackageReceiverResult> e)
        {
            if (this.FragsReceived != null)
            {
                OnFragsReceived(new FragsUnpackedEventArgs(e.Result.FragsReceived));
            }
            else
            {
                LANVADEXLogger.Error(LogKey.RestoreThreadListenerError, "PackageRecived null!!!", new Exception());
            }
        }

        public event EventHandler<TransferMessageReceivedEventArgs> PackageReceived;

        private void OnPackageReceived(TransferMessageReceivedEventArgs e)
        {
            OnEvent<TransferMessageReceivedEventArgs>(PackageReceived, e);
        }

        /// <summary>
        /// Forwards the saved package path; with no PackageReceived subscriber the result is
        /// dropped and only an error is logged.
        /// </summary>
        void PackageSaverQueue_WorkComplete(object sender, WorkCompleteEventArgs<PackageSaverResult> e)
        {
            if (this.PackageReceived != null)
            {
                OnPackageReceived(new TransferMessageReceivedEventArgs(e.Result.PackagePath));
            }
            else
            {
                LANVADEXLogger.Error(LogKey.RestoreThreadListenerError, "PackageRecived null!!!", new Exception());
            }
        }

        /// <summary>
        /// Static, so one frag saver queue serves every instance; it is started in
        /// StartFragReceiverQueue and stopped in UnhookEvents.
        /// </summary>
        private static QueuedThread<FragSaver, RestoreTransferContents, PackageReceiverResult> FragSaverQueue =
            new QueuedThread<FragSaver, RestoreTransferContents, PackageReceiverResult>(4, 5000);

        private bool _isStartUp = true;

        private bool CheckNewHash(byte[] data, string hash)
        {
            // The computed hash is compared with the given one using ordinal, case-sensitive
            // string equality.
            string computedHash = Operations.BaseOperations.BaseHasher.HashBytes(data, HashType.BestForData, () => { return false; });
            return (computedHash == hash);
        }

        void Events_RecvStoredFrags(object sender, P2P.Message.P2PMessageRecvEventArgs e)
        {
            try
            {
                StoredFragsContents messageContents = (StoredFragsContents)e.MessageContents;

                // Records the peer's reported stored-frag count in the monitor under its sender
                // name.
                Monitor.SetPeerStoredFrags(messageContents.SenderName, messageContents.Count);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreThreadListenerActivity, "Exception in Receive Stored Frags Event Handler", ex);
            }
        }

        public event EventHandler<PeerTransferCompleteEventArgs> PeerTransferComplete;

        private void OnPeerTransferComplete(PeerTransferCompleteEventArgs e)
        {
            OnEvent<PeerTransferCompleteEventArgs>(PeerTransferComplete, e);
        }

        public event EventHandler<PeerStoredFragsEventArgs> PeerStoredFrags;

        private void onPeerStoredFrags(PeerStoredFragsEventArgs e)
        {
            OnEvent<PeerStoredFragsEventArgs>(PeerStoredFrags, e);
        }
        #region Un-Hook
        /// <summary>
        /// Declared with new, so it hides rather than overrides the base method: a caller holding a
        /// RestoreThreadBase reference runs only the base version. Stopping the static queues here
        /// affects every instance.
        /// </summary>
        public new void UnhookEvents()
        {
            if (PackageSaverQueue != null)
            {
                try
                {
                    PackageSaverQueue.InterruptJoinAbort(1 * 1000);
                }
                catch (ThreadInterruptedException)
                {
                    // ignore because thread will abort after 1 second if blocked.
                }
                PackageSaverQueue.UnhookEvents();
            }

            if (FragSaverQueue != null)
            {
                try
                {
                    FragSaverQueue.InterruptJoinAbort(1 * 1000);
                }
                catch (ThreadInterruptedException)
                {
                    // ignore because thread will abort after 1 second if blocked.
                }
                FragSaverQueue.UnhookEvents();
            }

            // Subscribers of three of this class's events are cleared before the transport
            // subscriptions are removed and, last, the base error event.
            SubscriptionRemover.RemoveDelegates(ref FragsReceived);
            SubscriptionRemover.RemoveDelegates(ref PeerTransferComplete);
            SubscriptionRemover.RemoveDelegates(ref PeerStoredFrags);

            P2PTransportProxy.Instance.Events.RemoveEventSubscriptions();

            base.UnhookEvents();
        }
        #endregion

        private static QueuedThread<PackageSaver, RestoreTransferContents, PackageSaverResult> PackageSaverQueue =
            new QueuedThread<PackageSaver, RestoreTransferContents, PackageSaverResult>(2, 5000);
        /// <summary>
        /// Starts at construction time, so the first upload happens no sooner than one interval
        /// after the listener is created.
        /// </summary>
        private DateTime LastTransferStatsUpload = DateTime.Now;

        /// <summary>
        /// Upload transfer stats.
        /// </summary>
        private void UploadTransferStats()
        {
            try
            {
                // Returns until the interval has passed: with a 15-minute interval and the last
                // upload at minute 0, every pass before minute 15 returns here.
                if (LastTransferStatsUpload + Globals.UploadTransferStatsInterval > DateTime.Now)
                {
                    return;
                }

                //"Uploading transfer stats.
                LANVADEXLogger.Debug(LogKey.DebugInfo, "Uploading transfer stats.");
                // This canceller is created locally and is never cancelled in this method.
                OperationCanceller operationCanceller = new OperationCanceller();

                //get send merged packages and vault stats
                SendPackageStatsDTO sendPackageStatsDTO = SendPackagesStatsAggregator.Instance.GetStatsToUploadAndReset(false, operationCanceller);

                //upload
                using (StatsProxyWrapper statsProxyWrapper = new StatsProxyWrapper(new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword)))
                {
                    statsProxyWrapper.UploadSendPackageStats(sendPackageStatsDTO);
                }

                LANVADEXLogger.Debug(LogKey.Debug, sendPackageStatsDTO.ToString());

                //"Uploading receive stats.
                LANVADEXLogger.Debug(LogKey.DebugInfo, "Uploading receive stats.");
                ReceivePackageStatsDTO receivePackageStatsDTO = P2PTransportProxyStatsAggregator.Instance.GetAndResetReceiveSpeed();
                
                //upload
                using (StatsProxyWrapper statsProxyWrapper = new StatsProxyWrapper(new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword)))
                {
                    statsProxyWrapper.UploadReceivePackageStats(receivePackageStatsDTO);
                }

                // Updated only after both uploads succeed; any exception skips this line, so the
                // next Run pass tries again.
                LastTransferStatsUpload = DateTime.Now;
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.DebugInfo, "Error while uploading transfer stats.", ex);
            }
        }
    }
}
