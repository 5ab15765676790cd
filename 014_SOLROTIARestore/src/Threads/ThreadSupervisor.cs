/*
 * Runs a restore by owning its long-lived workers and passing each worker's results to the next
 * stage. Packages and frags from the listener go to the package receiver and frag receiver queues.
 * Frags that make a chunk ready go to the chunk rebuilder, and a chunk that brings its file to
 * 100% sends that file to the file rebuilder, whose results come out as OnFileRebuilt. The workers
 * sit in static fields shared by all instances, while the dormancy counter, the forgotten-work
 * flag and the time of the last undoable-work check belong to each instance. StartWorkerThreads
 * starts the workers in a set order and reloads leftover work, the chunk rebuilder's starvation
 * handler decides when the restore is over, and StopThreads tears everything down.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Database.Record;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common;
using System.Threading;
using System.Timers;
using SOLROTIA.Logging;
using SOLROTIA.P2P;
using SOLROTIA.Common.Computer;
using SOLROTIA.Database;
using SOLROTIA.Restore.EngineEvents;
using SOLROTIA.Restore.Status;
using SOLROTIA.Restore.Workers;
using SOLROTIA.Restore.Notes;
using SOLROTIA.Restore.ILogicalDriveWorkers;
using SOLROTIA.FileSystem;
namespace SOLROTIA.Restore.Threads
{
    internal class ThreadSupervisor
    {
        private static RestoreListenerThread ListenerThread = new RestoreListenerThread();
        /// <summary>
        /// The first constructor argument is HardwareRating doubled, truncated and kept at least 1.
        /// A rating of 0.3 gives 0.6, truncated to 0 and raised to 1, and a rating of 2.5 gives 5.
        /// </summary>
        private static QueuedThread<FileCheckerAndRebuilder, Guid, FileRebuildResult>
            FileCheckerAndRebuilderQueue =
            new QueuedThread<FileCheckerAndRebuilder, Guid, FileRebuildResult>(Math.Max((int)(LocalMachine.HardwareRating * 2), 1), RebuilderTimoutMilliseconds);
        private static QueuedThread<ChunkCheckerAndRebuilder, ChunkDescription, ChunkOrFileRebuildResult>
            ChunkCheckerAndRebuilderQueue =
            new QueuedThread<ChunkCheckerAndRebuilder, ChunkDescription, ChunkOrFileRebuildResult>(Math.Max((int)(LocalMachine.HardwareRating * 2), 1), RebuilderTimoutMilliseconds);
        /// <summary>
        /// Unlike the other queues, this one is built from its 60000 ms timeout alone.
        /// </summary>
        private static QueuedThread<FragReceiver, string[], FragReceiverResult>
            ReceiveFragQueue =
            new QueuedThread<FragReceiver, string[], FragReceiverResult>(60000);
        // Its starvation is an hour with no package, counted as such by UnpackerQueue_ThreadStarved.
        private static QueuedThread<PackageReceiver, string, PackageReceiverResult>
            PackageReceiverQueue =
            new QueuedThread<PackageReceiver, string, PackageReceiverResult>(Math.Max((int)(LocalMachine.HardwareRating * 2), 1), TransferStoppedTimeoutMilliseconds);
        private static InitializeDBThread InitDBThread = new InitializeDBThread();
        /// <summary>
        /// These are compile-time constants, so the static initializers above can use them even
        /// though they are declared further down.
        /// </summary>
        private const int RebuilderTimoutMilliseconds = 60000;
        /// <summary>
        /// 1200 minutes is 20 hours. It is the longest both dormancy counters may reach before the
        /// chunk starvation handler gives up without checking peer odds.
        /// </summary>
        private const int NoTransferTillRestoreEndMinutes = 1200;
        /// <summary>
        /// A shorter 60 minute threshold, used together with RestoreHelper.ProbableEventualRebuild.
        /// It equals the step that UnpackerQueue_ThreadStarved adds, so one starved hour while
        /// registered is enough to reach it.
        /// </summary>
        private const int NoTransferTillRestoreEndGame = 60;
        /// <summary>
        /// The minimum gap between requeues of rebuildable chunks in UndoneDoableWork, taken from
        /// LastUndoableWorkCheck.
        /// </summary>
        private const int UndoableWorkCheckMinutes = 10;
        private const int TransferStoppedTimeoutMilliseconds = 3600000;//One hour
        /// <summary>
        /// The interval reuses the 60000 ms rebuilder timeout. A System.Timers.Timer with no
        /// SynchronizingObject raises Elapsed on a thread-pool thread, so OnNoFreeSpaceAvailable
        /// subscribers run off the caller's thread.
        /// </summary>
        public System.Timers.Timer FreeSpaceCheckTimer = new System.Timers.Timer(RebuilderTimoutMilliseconds);//One minute

        /// <summary>
        /// Minutes without any transfer activity. Each starvation of the package receiver while
        /// registered adds 60, and any received frag, received package or successful communication
        /// resets it to 0.
        /// </summary>
        private int TransferDormantMinutes;
        /// <summary>
        /// Once set, AnyForgottenWork skips its scan and returns false, so each end-of-restore
        /// branch can raise OnAllFilesRebuilt on a later starvation.
        /// </summary>
        private bool ScanForForgottenWork;

        /// <summary>
        /// Set at construction, so the first undoable-work requeue can happen no earlier than 10
        /// minutes after the supervisor is created.
        /// </summary>
        DateTime LastUndoableWorkCheck = DateTime.Now;

        public ThreadSupervisor()
        {
            FreeSpaceCheckTimer.Elapsed += FreeSpaceCheckTimer_Elapsed;
        }

        /// <summary>
        /// A negative SpaceNeeded result for the current total free space is what counts as running
        /// out of room. The event is raised on every tick for as long as that holds.
        /// </summary>
        private void FreeSpaceCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (RestoreDriveSpaceCheck.SpaceNeeded(RestoreDriveSpaceCheck.TotalFree()) < 0 && OnNoFreeSpaceAvailable != null)
            {
                OnNoFreeSpaceAvailable(this, new EventArgs());
            }
        }
        public event EventHandler<EventArgs> OnFragsUnpacked;
        public event EventHandler<RestoreChunkRebuiltEventArgs> OnChunkRebuilt;
        public event EventHandler<RestoreFileRebuiltEventArgs> OnFileRebuilt;
        public event EventHandler<EventArgs> OnAllFilesRebuilt;
        public event EventHandler<EventArgs> OnNoFreeSpaceAvailable;
        /// <summary>
        /// Error subscriptions are forwarded to the listener, the file and chunk rebuilder queues
        /// and the database init thread only. The frag receiver and package receiver queues are not
        /// hooked here.
        /// </summary>
        public event EventHandler<RestoreErrorEventArgs> OnErrorOccured
        {
            add
            {
                ThreadSupervisor.ListenerThread.OnErrorOccured += value;
                ThreadSupervisor.FileCheckerAndRebuilderQueue.OnErrorOccured += value;
                ThreadSupervisor.ChunkCheckerAndRebuilderQueue.OnErrorOccured += value;
                InitDBThread.OnErrorOccured += value;
            }
            remove
            {
                ThreadSupervisor.ListenerThread.OnErrorOccured -= value;
                ThreadSupervisor.FileCheckerAndRebuilderQueue.OnErrorOccured -= value;
                ThreadSupervisor.ChunkCheckerAndRebuilderQueue.OnErrorOccured -= value;
                InitDBThread.OnErrorOccured -= value;
            }
        }
        public event EventHandler<DatabaseInitEventArgs> OnDBInitComplete
        {
            add { ThreadSupervisor.InitDBThread.WorkComplete += value; }
            remove { ThreadSupervisor.InitDBThread.WorkComplete -= value; }
        }
        public event EventHandler<PeerTransferCompleteEventArgs> OnPeerTransferComplete
        {
            add { ThreadSupervisor.ListenerThread.PeerTransferComplete += value; }
            remove { ThreadSupervisor.ListenerThread.PeerTransferComplete -= value; }
        }
        /// <summary>
        /// PartialRestore is assigned before Start so the thread has the flag when it begins.
        /// </summary>
        internal void StartInitializeDBThread(bool partialRestore)
        {
            ThreadSupervisor.InitDBThread.PartialRestore = partialRestore;
            ThreadSupervisor.InitDBThread.Start();
        }
        internal void StartWorkerThreads()
        {
            // Resetting the counter means a restart after a pause does not carry dormancy over
            // from the earlier run.
            TransferDormantMinutes = 0;
            LocalMachine.LifeboatDriveLoop(
                new ProcessingDirectoryCleaner(),
                RestoreEngine.EngineCanceller);

            //User might terminate on connect request so process that first.
            //Then other threads are created.
            if (!RestoreNotes.Instance.IsTransferComplete)
            {
                StartRestoreListener(); //<- do this first so that connect request can be sent to the client           
                StartPackageReceiverQueue();//<- do this second so that the connect request can be sent to actual client first            
            }
            // Each stage is skipped on its own. After a finished transfer only the rebuilders
            // start, and if both notes are set only the free-space timer runs.
            if (!RestoreNotes.Instance.AreAllFilesRebuilt)
            {
                StartChunkRebuilderQueue();
                StartFileRebuilderQueue();
                StartFragReceiverQueue();
                LoadRebuilderQueuesFromDB(); //<- do this last because after a NO_FREESPACE_NOTIFICATION all the queues need to be repopulated from the DB
                LoadFragReceiverQueueFromDisk();//<- this one too
                GetPackagesToUnpack();
            }


            // The timer starts last, so a low-space event cannot fire before the queues have been
            // started and filled.
            FreeSpaceCheckTimer.Start();
        }
        public void RunRestoreListenerOnlyForTEST()
        {
            StartRestoreListener(); //<- do this first so that connect request can be sent to the client   
        }
        /// <summary>
        /// Only the chunk queue gets a starvation handler. The file queue has no handler of its
        /// own, and its IsBusy and Starved are polled from ChunkRebuilderQueue_ThreadStarved
        /// instead.
        /// </summary>
        private void StartChunkRebuilderQueue()
        {
            ThreadSupervisor.ChunkCheckerAndRebuilderQueue.WorkComplete += new EventHandler<WorkCompleteEventArgs<ChunkOrFileRebuildResult>>(ChunkRebuilderQueue_WorkComplete);
            ThreadSupervisor.ChunkCheckerAndRebuilderQueue.ThreadStarved += new EventHandler<EventArgs>(ChunkRebuilderQueue_ThreadStarved);
            ThreadSupervisor.ChunkCheckerAndRebuilderQueue.Start();
        }
        private void StartFileRebuilderQueue()
        {
            ThreadSupervisor.FileCheckerAndRebuilderQueue.WorkComplete += new EventHandler<WorkCompleteEventArgs<FileRebuildResult>>(FileRebuilderQueue_WorkComplete);
            ThreadSupervisor.FileCheckerAndRebuilderQueue.Start();
        }
        private void StartRestoreListener()
        {
            // The startup flag and the monitor are set before Start, and the
            // SuccessfulCommunication hook needs SetMonitor to have created Monitor first.
            ListenerThread.IsStartUp = true;
            ListenerThread.SetMonitor();
            ListenerThread.Monitor.SuccessfulCommunication += TransferMonitor_SuccessfulCommunication;
            ListenerThread.FragsReceived += new EventHandler<FragsUnpackedEventArgs>(Listener_FragsReceived);
            ListenerThread.PackageReceived += new EventHandler<TransferMessageReceivedEventArgs>(Listener_PackageReceived);

            ListenerThread.Start();
        }
        private void StartFragReceiverQueue()
        {
            ReceiveFragQueue.WorkComplete += new EventHandler<WorkCompleteEventArgs<FragReceiverResult>>(ReceiveFragQueue_WorkComplete);
            ReceiveFragQueue.ThreadStarved += new EventHandler<EventArgs>(ReceiveFragQueue_ThreadStarved);
            ReceiveFragQueue.Start();
        }
        private void StartPackageReceiverQueue()
        {
            PackageReceiverQueue.WorkComplete += new EventHandler<WorkCompleteEventArgs<PackageReceiverResult>>(PackageReceiverQueue_WorkComplete);
            PackageReceiverQueue.ThreadStarved += new EventHandler<EventArgs>(UnpackerQueue_ThreadStarved);
            PackageReceiverQueue.Start();
        }
        private void LoadRebuilderQueuesFromDB()
        {
            LANVADEXLogger.Debug(LogKey.Restore, "Populating the Rebuilder queue.");

            // File GUIDs are queued before chunks. Each item is added one at a time, so a large
            // backlog means as many AddToQueue calls.
            foreach (Guid guid in RestoreFilesList.GetAllNotRebuiltButCouldBeNames())
            {
                FileCheckerAndRebuilderQueue.AddToQueue(guid);
            }
            foreach (ChunkDescription chunk in ChunkList.GetAllNotRebuiltButCouldBeChunks())
            {
                ChunkCheckerAndRebuilderQueue.AddToQueue(chunk);
            }

        }
        private void LoadFragReceiverQueueFromDisk()
        {

            GetIncomingFragsOnDisk getIncomingFragsOnDisk = new GetIncomingFragsOnDisk();
            LANVADEXLogger.Debug(LogKey.Restore, "Look for frags in incoming");
            LocalMachine.LifeboatDriveLoop(
                getIncomingFragsOnDisk,
                RestoreEngine.EngineCanceller);
            LANVADEXLogger.Debug(LogKey.Restore, string.Format("{0} Packages", getIncomingFragsOnDisk.IncomingList.Count));
            List<string> addtoReceiveFromDiskList = new List<string>();
            string incomingPath = RestoreDrive.GetBest() + "\\";
            incomingPath += FileSystem.LifeboatFileInfo.RestoreAppDirs.Incoming;
            foreach (string package in getIncomingFragsOnDisk.IncomingList)
            {
                addtoReceiveFromDiskList.Add(package);

                // Paths are sent in batches of 500. For 1203 incoming paths the loop queues 500
                // and 500, and the check below sends the last 203.
                if (addtoReceiveFromDiskList.Count == 500)
                {
                    ReceiveFragQueue.AddToQueue(
                        addtoReceiveFromDiskList.ToArray());
                    addtoReceiveFromDiskList.Clear();
                }
            }
            if (addtoReceiveFromDiskList.Count > 0)
            {
                ReceiveFragQueue.AddToQueue(addtoReceiveFromDiskList.ToArray());
                addtoReceiveFromDiskList.Clear();
            }

        }
        private void GetPackagesToUnpack()
        {
            // Packages are only looked for on disk once at least one request has gone out. Before
            // that, nothing found on disk is sent to the package receiver.
            if (RestoreNotes.Instance.HasOneRequestBeenSent)
            {
                GetUnfinishedWork getUnfinishedWork = new GetUnfinishedWork();
                LANVADEXLogger.Debug(LogKey.Restore, "Look for packages on disk that should be unpacked");
                LocalMachine.LifeboatDriveLoop(
                    getUnfinishedWork,
                    RestoreEngine.EngineCanceller);
                LANVADEXLogger.Debug(LogKey.Restore, string.Format("{0} Packages", getUnfinishedWork.UnpackList.Count));

                List<string> packageToProcess = new List<string>();
                string incomingPath = RestoreDrive.GetBest() + "\\";
                incomingPath += FileSystem.LifeboatFileInfo.RestoreAppDirs.Incoming;
                foreach (string package in getUnfinishedWork.UnpackList)
                {
                    PackageReceiverQueue.AddToQueue(package);
                }
            }

        }

        /// <summary>
        /// Threads are stopped one after another, so the worst case is five times
        /// timeOutPerThreadMS plus a fixed 60000 ms for the listener, which ignores the parameter.
        /// </summary>
        public void StopThreads(int timeOutPerThreadMS)
        {
            FreeSpaceCheckTimer.Stop();
            if (ReceiveFragQueue != null)
            {
                try
                { ReceiveFragQueue.InterruptJoinAbort(timeOutPerThreadMS); }

                catch (ThreadInterruptedException) { }
                ReceiveFragQueue.UnhookEvents();
            }
            if (PackageReceiverQueue != null)
            {
                try
                { PackageReceiverQueue.InterruptJoinAbort(timeOutPerThreadMS); }

                catch (ThreadInterruptedException) { }
                PackageReceiverQueue.UnhookEvents();
            }
            if (InitDBThread != null)
            {
                try
                { InitDBThread.InterruptJoinAbort(timeOutPerThreadMS); }

                catch (ThreadInterruptedException) { }
                InitDBThread.UnhookEvents();
            }
            if (ChunkCheckerAndRebuilderQueue != null)
            {
                try
                { ChunkCheckerAndRebuilderQueue.InterruptJoinAbort(timeOutPerThreadMS); }

                catch (ThreadInterruptedException) { }
                ChunkCheckerAndRebuilderQueue.UnhookEvents();
            }
            if (FileCheckerAndRebuilderQueue != null)
            {
                try
                { FileCheckerAndRebuilderQueue.InterruptJoinAbort(timeOutPerThreadMS); }

                catch (ThreadInterruptedException) { }

                FileCheckerAndRebuilderQueue.UnhookEvents();
            }
            if (ListenerThread != null)
            {
                try
                { ListenerThread.InterruptJoinAbort(RebuilderTimoutMilliseconds); }

                catch (ThreadInterruptedException) { }
                ListenerThread.UnhookEvents();
            }
        }
        private void Listener_FragsReceived(object sender, FragsUnpackedEventArgs e)
        {
            TransferDormantMinutes = 0;
            // Frags pass through IncomingFragCache, and the queue only gets them when
            // TryGetCacheAndClear hands back a batch. Anything left behind is flushed by
            // ReceiveFragQueue_ThreadStarved.
            IncomingFragCache.Add(e.FragsReceived);
            string[] frags;
            if (IncomingFragCache.TryGetCacheAndClear(out frags))
            {
                LANVADEXLogger.Debug(LogKey.Restore,string.Format("Add frags to receive queue."));
                ReceiveFragQueue.AddToQueue(frags);
            }
        }

        private void Listener_PackageReceived(object sender, TransferMessageReceivedEventArgs e)
        {
            // A received package counts as transfer activity, so the dormancy counter goes back to
            // zero before the message is queued.
            TransferDormantMinutes = 0;
            PackageReceiverQueue.AddToQueue(e.Message);
        }

        /// <summary>
        /// Frags produced by unpacking a package take the same cache route as frags from the
        /// listener. This path does not reset TransferDormantMinutes.
        /// </summary>
        private void PackageReceiverQueue_WorkComplete(object sender, WorkCompleteEventArgs<PackageReceiverResult> e)
        {
            IncomingFragCache.Add(e.Result.FragsReceived);
            string[] frags;
            if (IncomingFragCache.TryGetCacheAndClear(out frags))
            {
                LANVADEXLogger.Debug(LogKey.Restore, string.Format("Add frags to receive queue."));
                ReceiveFragQueue.AddToQueue(frags);
            }
        }
        private void TransferMonitor_SuccessfulCommunication(object sender, EventArgs e)
        {

            TransferDormantMinutes = 0;
        }
        /// <summary>
        /// Starvation uses ForceGetCacheAndClear, which can release a cache that
        /// TryGetCacheAndClear kept holding. This stops frags from sitting unqueued while the
        /// receiver is idle.
        /// </summary>
        private void ReceiveFragQueue_ThreadStarved(object sender, EventArgs e)
        {
            string[] frags;
            if (IncomingFragCache.ForceGetCacheAndClear(out frags))
            {
                LANVADEXLogger.Debug(LogKey.Restore, "Receive frag queue is starved.  Adding cached frags to queue. Count:" + frags.Length);
                ReceiveFragQueue.AddToQueue(frags);
            }
            else
            {
                LANVADEXLogger.Debug(LogKey.Restore, "Receive frag queue is starved and there is nothing in the cache.");
            }

        }
        private void ReceiveFragQueue_WorkComplete(object sender, WorkCompleteEventArgs<FragReceiverResult> e)
        {
            // Only a non-empty list of ready chunks is queued. OnFragsUnpacked is raised for every
            // finished batch, including one that readied no chunk.
            if (e.Result.ChunksReadyForRebuild.Count > 0)
            {
                ChunkCheckerAndRebuilderQueue.AddToQueue(e.Result.ChunksReadyForRebuild, true);

            }
            if (OnFragsUnpacked != null)
            {
                OnFragsUnpacked(this, new EventArgs());//signal to anyone listening for this event
            }
        }
        /// <summary>
        /// This handler also serves chunk queue results that were a whole file, through the
        /// conversion in ChunkRebuilderQueue_WorkComplete.
        /// </summary>
        private void FileRebuilderQueue_WorkComplete(object sender, WorkCompleteEventArgs<FileRebuildResult> e)
        {
            if (OnFileRebuilt != null)
            {
                OnFileRebuilt(this,
                    new RestoreFileRebuiltEventArgs(e.Result.RebuiltFileRecord));//signal to anyone listening for this event
            }
        }
        /// <summary>
        /// The order of checks matters. A busy file rebuilder defers everything, a full rebuild
        /// ends the restore at once, and the periodic requeue comes before any give-up branch. The
        /// three give-up branches are else-ifs, so the dormancy checks are only reached when the
        /// first one does not apply.
        /// </summary>
        private void ChunkRebuilderQueue_ThreadStarved(object sender, EventArgs e)
        {
            LANVADEXLogger.Debug(LogKey.Restore,
            "Chunkbuilder starved event.");
            //This means that rebuilding files is EITHER complete or failed
            if (FileCheckerAndRebuilderQueue.IsBusy)
            {
                return;//if the file rebuilder is working we're not done till it chugs through everything
            }
            else
            {

                if (RestoreProgressTracker.AreAllFilesRebuilt)
                {
                    if (OnAllFilesRebuilt != null)
                    {
                        OnAllFilesRebuilt(this, new EventArgs());//all done! signal to anyone listening for this event
                    }
                    return;
                }
                // With the check last made at 10:00, a starvation at 10:05 skips the requeue and
                // one at 10:11 runs it. Finding work returns early so the requeued chunks can run
                // first.
                if (LastUndoableWorkCheck.AddMinutes(UndoableWorkCheckMinutes) < DateTime.Now)
                {
                    LastUndoableWorkCheck = DateTime.Now;
                    if (UndoneDoableWork())
                        return;
                }
                if (FileCheckerAndRebuilderQueue.Starved && RestoreNotes.Instance.IsTransferComplete)//we've stopped receiving so theres no more forward progress.. that means we're done
                {
                    LANVADEXLogger.Debug(LogKey.Restore,
                    "Chunkbuilder starved event.  And transfer complete and file builder starved.");
                    // The first time this is reached, any forgotten work that is found is requeued
                    // and the end is put off. Because the scan runs only once, a later starvation
                    // in the same state raises OnAllFilesRebuilt.
                    if (!AnyForgottenWork())
                    {
                        LANVADEXLogger.Debug(LogKey.Restore,"Rebuilder is starved and we are done transfering so we're finished even though we haven't restored everything.");
                        if (OnAllFilesRebuilt != null)
                        {
                            OnAllFilesRebuilt(this, new EventArgs());//all done! signal to anyone listening for this event
                        }
                    }
                }
                //Try to figure out how many peices we need and if we have the peers for it.  
                //No transfer in last hour.  and lots of packages fewer peers.  we're done.
                else if (TransferDormantMinutes >= NoTransferTillRestoreEndGame && ListenerThread.CommunicationDormantMinutes >= NoTransferTillRestoreEndGame
                    && !RestoreHelper.ProbableEventualRebuild(StoragePeersList.GetAllNotCompleteCount(), RestoreFilesList.GetAllFilesNotRebuilt()))
                {
                    if (!AnyForgottenWork())
                    {
                        LANVADEXLogger.Error(LogKey.Restore,
                            "Rebuilder is starved and we don't have a very good chance at getting any other files rebuilt so we're finished even though we haven't restored everything.",
                            new Exception("Restore End Game"));
                        if (OnAllFilesRebuilt != null)
                        {
                            OnAllFilesRebuilt(this, new EventArgs());//all done! signal to anyone listening for this event
                        }
                    }
                }
                else if (TransferDormantMinutes >= NoTransferTillRestoreEndMinutes && ListenerThread.CommunicationDormantMinutes >= NoTransferTillRestoreEndMinutes)
                {
                    if (!AnyForgottenWork())
                    {
                        LANVADEXLogger.Error(LogKey.Restore,
                            string.Format("Rebuilder is starved and we haven't receieved anything in {0} minutes so we're finished even though we haven't restored everything.", NoTransferTillRestoreEndMinutes),
                            new Exception("Restore End Game"));
                        if (OnAllFilesRebuilt != null)
                        {
                            OnAllFilesRebuilt(this, new EventArgs());//all done! signal to anyone listening for this event
                        }
                    }
                }
            }
        }

        private bool UndoneDoableWork()
        {
            bool foundWork = false;
            // Unlike AnyForgottenWork, this has no run-once flag. It is limited only by the 10
            // minute gap checked by its caller.
            List<ChunkRecord> chunkRecords = SOLROTIA.Database.Restore.List.ChunkList.GetAllChunksNotRebuiltButCouldBeRebuilt();
            if (chunkRecords.Count > 0)
                foundWork = true;
            foreach (ChunkRecord chunkRecord in chunkRecords)
            {
                // Each record is turned back into the queue's key form, the parent file's storage
                // name plus the chunk ID.
                ChunkCheckerAndRebuilderQueue.AddToQueue(new ChunkDescription(chunkRecord.ParentFile.StorageName, chunkRecord.ChunkID));
            }
            return foundWork;
        }

        /// <summary>
        /// Looks for work that the restore engine should have been doing but isn't'
        /// </summary>
        private bool AnyForgottenWork()
        {
            bool foundWork = false;
            // The flag is set even when work is found, so a second call returns false without
            // querying anything.
            if (!ScanForForgottenWork)
            {
                List<RestoreFiles> ChunkOrFileRebuildResults = SOLROTIA.Database.Restore.List.RestoreFilesList.GetAllFilesNotRebuilt();
                foreach (RestoreFiles restoreFile in ChunkOrFileRebuildResults)
                {
                    // Every file not marked rebuilt is checked on disk through the drive loop
                    // before deciding whether it needs rebuilding, so the cost grows with the
                    // number of unfinished files.
                    FileRestoredVerifier restoredVerifier = new FileRestoredVerifier(restoreFile);
                    LocalMachine.LifeboatDriveLoop(
                       restoredVerifier,
                       RestoreEngine.EngineCanceller);
                    // A file already present on disk is marked Completed in the database instead of
                    // being rebuilt again.
                    if (restoredVerifier.IsRestored)
                    {
                        LANVADEXLogger.Warn(LogKey.Restore, "Found a file that was restored that we didn't have set as restored. Setting " + restoreFile.StorageName + " to restored now.");
                        restoreFile.RestoreStatus = RestoreFiles.RestoreStatusTypes.Completed;
                        restoreFile.Update();
                    }
                    else
                    {
                        foundWork = true;
                        // StorageName goes straight into the file queue, whose key type is Guid.
                        FileCheckerAndRebuilderQueue.AddToQueue(restoreFile.StorageName);
                    }
                }

                // Rebuildable chunks are queued whatever the file check above found, and any such
                // chunk makes the result true.
                List<ChunkRecord> unfinishedChunks = SOLROTIA.Database.Restore.List.ChunkList.GetAllChunksNotRebuiltButCouldBeRebuilt();
                foreach (ChunkRecord chunkRecord in unfinishedChunks)
                {
                    foundWork = true;
                    ChunkCheckerAndRebuilderQueue.AddToQueue(new ChunkDescription(chunkRecord.ParentFile.StorageName, chunkRecord.ChunkID));
                }
                ScanForForgottenWork = true;//we can run this once.  If after this the restore still isn't finished then it will
                //go to restore end event logic
            }
            return foundWork;
        }
        private void ChunkRebuilderQueue_WorkComplete(object sender, WorkCompleteEventArgs<ChunkOrFileRebuildResult> e)
        {
            // A result carries either a rebuilt chunk or a built file. A null chunk means the
            // chunk worker produced the whole file.
            if (e.Result.ChunkRebuilt != null)//if it was a chunk
            {
                double percentComplete = e.Result.ChunkRebuilt.ParentFile.GetPercentComplete();
              
                // The percentage is compared exactly, so only a value of precisely 1.0 sends the
                // file to the file rebuilder. The chunk that completes a file raises no
                // OnChunkRebuilt.
                if (percentComplete != 1.0)
                {
                    if (OnChunkRebuilt != null)
                    {
                        OnChunkRebuilt(this, new RestoreChunkRebuiltEventArgs(e.Result.ChunkRebuilt.ParentFile, percentComplete));//signal to anyone listening for this event
                    }
                }
                else
                {
                    FileCheckerAndRebuilderQueue.AddToQueue(e.Result.ChunkRebuilt.ParentFile.StorageName);
                }
            }
            else
            {
                // The chunk result is repacked as a FileRebuildResult, keeping ShouldContinue and
                // the file record, so file completion raises one event however it was reached.
                FileRebuilderQueue_WorkComplete(sender,
                    new WorkCompleteEventArgs<FileRebuildResult>(
                        new FileRebuildResult()
                        {
                            ShouldContinue = e.Result.ShouldContinue,
                            RebuiltFileRecord = e.Result.FileBuilt
                        }));
            }

        }


        /// <summary>
        /// This is raised after an hour with no package, as the comment on the queue notes. Each
        /// hour adds 60 minutes while the transport is registered, and not being registered resets
        /// the counter instead of aging it.
        /// </summary>
        private void UnpackerQueue_ThreadStarved(object sender, EventArgs e)
        {
            if (!RestoreNotes.Instance.IsTransferComplete)
            {
                if (P2PTransportProxy.Instance.IsRegistered)
                {
                    TransferDormantMinutes += NoTransferTillRestoreEndGame;
                }
                else
                {
                    // Unregistered time never counts as dormancy, so the end-of-restore thresholds
                    // only measure time when a transfer could have happened.
                    TransferDormantMinutes = 0;
                }

                LANVADEXLogger.Debug(LogKey.Restore, "We have not received anything for " + TransferDormantMinutes + " minutes");
            }
        }
    }
}
