using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Logging;
using SOLROTIA.Restore.EngineEvents;
using SOLROTIA.Restore.Notes;
using SOLROTIA.Restore.Status;
using SOLROTIA.Restore.Threads;

namespace SOLROTIA.Restore
{
    /// <summary>
    /// The restore the client drives: sets up the restore from the control server's request, runs
    /// ThreadSupervisor's workers, and turns their events into the client's events. The restore's
    /// state lives in RestoreNotes and the restore database, so a paused or interrupted restore
    /// resumes where it was.
    /// </summary>
    public class RestoreEngine
    {
        public enum State { Idle, Running }

        private const int StopTimeoutMilliseconds = 10000;
        private const int InitRetrySeconds = 30;

        private static readonly object InstanceLock = new object();
        private static RestoreEngine instance;

        private ThreadSupervisor supervisor;

        public static OperationCanceller EngineCanceller { get; private set; }

        public event EventHandler<RestoreErrorEventArgs> OnError;
        public event EventHandler<NeedMoreSpaceEventArgs> OnNeedMoreSpace;
        public event EventHandler<DatabaseInitEventArgs> OnInitComplete;
        public event EventHandler<ProgressedEventArgs> OnProgressed;
        public event EventHandler<RebuildCompleteEventArgs> OnRebuildComplete;

        static RestoreEngine()
        {
            EngineCanceller = new OperationCanceller();
        }

        private RestoreEngine()
        {
            CurrentState = State.Idle;
        }

        public static RestoreEngine Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (instance == null)
                        instance = new RestoreEngine();
                    return instance;
                }
            }
        }

        public State CurrentState { get; private set; }

        /// <summary>
        /// A restore has been set up and not yet ended.
        /// </summary>
        public bool InProgress
        {
            get { return IsCandidateSelected; }
        }

        public bool IsCandidateSelected
        {
            get { return RestoreNotes.Exists() && RestoreNotes.Instance.IsCandidateSelected; }
        }

        /// <summary>
        /// The machine the files are restored to: this one.
        /// </summary>
        public Guid DestinationMachine { get { return CurrentConfig.Instance.MachineStorageName; } }

        public bool IsInitializationComplete
        {
            get { return RestoreNotes.Instance.IsStorageTargetsTableInitialized && RestoreNotes.Instance.IsRestoreFilesTableInitialized; }
        }

        /// <summary>
        /// The restore in progress was started by another Windows user.
        /// </summary>
        public bool RestoringAnotherUser
        {
            get { return InProgress && RestoreNotes.Instance.OwnerSID != RestoreNotesVPO.CurrentUserSID(); }
        }

        public DateTime RestoreStarted { get { return RestoreNotes.Instance.StartDate; } }
        public string SourceMachineName { get { return RestoreNotes.Instance.SourceMachineName; } }
        public string DestinationMachineName { get { return RestoreNotes.Instance.DestinationMachineName; } }
        public int TotalFiles { get { return RestoreProgressTracker.TotalFileCount; } }
        public int CompletedFiles { get { return RestoreProgressTracker.RebuiltFileCount; } }
        public int FilesToComplete { get { return RestoreProgressTracker.RemainingFileCount; } }
        public double PercentComplete { get { return RestoreProgressTracker.CurrentProgress; } }
        public IEnumerable<string> RestoredToLocations { get { return RestoreNotes.Instance.RestoredToLocations; } }

        /// <summary>
        /// Storage name to machine name of every machine this user may restore.
        /// </summary>
        public Dictionary<Guid, string> GetRestoreCandidates()
        {
            return RestoreHelper.GetRestoreCandidate2Dictionary();
        }

        /// <summary>
        /// Asks the control server for a full restore of the machine and sets it up here.
        /// </summary>
        public void CreateRestore(Guid sourceMachineStorageName)
        {
            SetUp(RestoreHelper.CreateServerRestoreRequest(sourceMachineStorageName), RestoreTypes.Full);
        }

        /// <summary>
        /// Sets up a partial restore and loads the machine's file list, for the user to choose
        /// from (IsInitializationComplete tells when it is loaded); Run then restores the chosen
        /// ones.
        /// </summary>
        public void GetFilesForPartialRestore(Guid sourceMachineStorageName)
        {
            SetUp(RestoreHelper.CreateServerRestoreRequest(sourceMachineStorageName), RestoreTypes.Partial);
            EngineCanceller.Reset();
            supervisor = NewSupervisor();
            supervisor.StartInitializeDBThread(true);
        }

        /// <summary>
        /// True when there is a restore to run: the one set up here, or one waiting on the control
        /// server, which is then set up.
        /// </summary>
        public bool GetAndStartRestore()
        {
            if (InProgress)
                return true;
            ServerRestoreRequest2 request = RestoreHelper.GetServerRestoreRequest();
            if (request == null || request.RestoreRequestID <= 0)
                return false;
            SetUp(request, RestoreTypes.Full);
            return true;
        }

        private void SetUp(ServerRestoreRequest2 request, RestoreTypes type)
        {
            if (request == null)
                throw new InvalidOperationException("The control server gave no restore request.");

            RestoreNotes.DeleteRestoreNotes();
            RestoreDatabase.DeleteDatabase();
            RestoreProgressTracker.Reset();

            RestoreNotes notes = RestoreNotes.Instance;
            notes.RestoreRequestID = request.RestoreRequestID;
            notes.MachineStorageName = request.SourceMachineName;
            notes.FriendlyMachineName = request.SourceMachineFriendlyName;
            notes.SourceMachineName = request.SourceMachineFriendlyName;
            notes.DestinationMachineName = Environment.MachineName;
            notes.RestoreType = type;
            notes.StartDate = DateTime.Now;
            RestoreHelper.SetKeyVector(request.SourceMachineName, new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword));
            RestoreHelper.UpdateRestoreState(request.RestoreRequestID, (int)RestoreRequestState.InProgress);
        }

        /// <summary>
        /// Starts or resumes the restore set up here: loads its database first when not yet done,
        /// then starts the workers.
        /// </summary>
        public void Run()
        {
            lock (InstanceLock)
            {
                if (CurrentState == State.Running || !InProgress)
                    return;
                CurrentState = State.Running;
            }
            EngineCanceller.Reset();
            if (supervisor == null)
                supervisor = NewSupervisor();

            if (IsInitializationComplete)
                StartWorkers(new DatabaseInitEventArgs(DatabaseInitEventArgs.State.Success));
            else
                supervisor.StartInitializeDBThread(RestoreNotes.Instance.RestoreType == RestoreTypes.Partial);
        }

        public void Pause()
        {
            lock (InstanceLock)
            {
                CurrentState = State.Idle;
            }
            EngineCanceller.CancelAsync();
            ThreadSupervisor stopping = supervisor;
            supervisor = null;
            if (stopping != null)
                stopping.StopThreads(StopTimeoutMilliseconds);
        }

        public void Stop()
        {
            Stop(false);
        }

        /// <summary>
        /// Ends the restore: stops the workers, tells the control server (complete, or cancelled
        /// when not), uploads the restore database of a completed one, and removes the local state.
        /// </summary>
        public void Stop(bool complete)
        {
            Pause();
            if (!RestoreNotes.Exists())
                return;
            int requestID = RestoreNotes.Instance.RestoreRequestID;
            try
            {
                if (complete)
                {
                    RestoreSummarizer.HeartBeat();
                    RestoreHelper.UploadRestoreDB(requestID);
                }
                RestoreHelper.EndRestore(requestID, (int)(complete ? RestoreRequestState.Complete : RestoreRequestState.Canceled));
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreEngineError, "Unable to end the restore on the control server.", ex);
            }
            RestoreNotes.DeleteRestoreNotes();
            RestoreDatabase.DeleteDatabase();
            RestoreProgressTracker.Reset();
        }

        private ThreadSupervisor NewSupervisor()
        {
            var s = new ThreadSupervisor();
            s.OnErrorOccured += Supervisor_OnErrorOccured;
            s.OnDBInitComplete += Supervisor_OnDBInitComplete;
            s.OnNoFreeSpaceAvailable += Supervisor_OnNoFreeSpaceAvailable;
            s.OnFragsUnpacked += Supervisor_Progressed;
            s.OnChunkRebuilt += Supervisor_Progressed;
            s.OnFileRebuilt += Supervisor_Progressed;
            s.OnAllFilesRebuilt += Supervisor_OnAllFilesRebuilt;
            return s;
        }

        private void StartWorkers(DatabaseInitEventArgs e)
        {
            long spaceNeeded = RestoreDriveSpaceCheck.SpaceNeeded(RestoreDriveSpaceCheck.TotalFree());
            if (spaceNeeded < 0)
            {
                Raise(OnNeedMoreSpace, new NeedMoreSpaceEventArgs(-spaceNeeded));
                return;
            }
            ThreadSupervisor s = supervisor;
            if (s == null || EngineCanceller.IsCancellationPending)
                return;
            s.StartWorkerThreads();
            Raise(OnInitComplete, e);
            try
            {
                RestoreSummarizer.HeartBeat();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.RestoreEngineError, "Restore heartbeat failed.", ex);
            }
        }

        private void Supervisor_OnDBInitComplete(object sender, DatabaseInitEventArgs e)
        {
            // A paused or stopped restore takes no more of its events; a partial restore loads its
            // file list while idle, and its workers start when Run is called.
            if (EngineCanceller.IsCancellationPending)
                return;
            if (e.InitState == DatabaseInitEventArgs.State.Failed)
            {
                Raise(OnError, new RestoreErrorEventArgs(new Exception("Restore database initialization failed."), "Unable to get the list of files to restore."));
            }
            else if (IsInitializationComplete)
            {
                if (CurrentState == State.Running)
                    StartWorkers(e);
            }
            else if (e.InitState == DatabaseInitEventArgs.State.Success)
            {
                // The control server was busy: ask again later. A run that was told to retry ends
                // with this Success too, so each run asks again once.
                ThreadPoolWrapper.QueueWithCatch(() =>
                {
                    EngineState.WorkWaitSeconds(InitRetrySeconds, EngineCanceller);
                    ThreadSupervisor s = supervisor;
                    if (s != null && !EngineCanceller.IsCancellationPending)
                        s.StartInitializeDBThread(RestoreNotes.Instance.RestoreType == RestoreTypes.Partial);
                });
            }
        }

        private void Supervisor_OnErrorOccured(object sender, RestoreErrorEventArgs e)
        {
            Raise(OnError, e);
        }

        private void Supervisor_OnNoFreeSpaceAvailable(object sender, EventArgs e)
        {
            Raise(OnNeedMoreSpace, new NeedMoreSpaceEventArgs(-RestoreDriveSpaceCheck.SpaceNeeded(RestoreDriveSpaceCheck.TotalFree())));
        }

        private void Supervisor_Progressed(object sender, EventArgs e)
        {
            Raise(OnProgressed, new ProgressedEventArgs(RestoreProgressTracker.CurrentProgress));
        }

        private void Supervisor_OnAllFilesRebuilt(object sender, EventArgs e)
        {
            RestoreNotes.Instance.RebuildComplete = DateTime.Now;
            Raise(OnRebuildComplete, new RebuildCompleteEventArgs(RestoreProgressTracker.RebuiltFileCount, RestoreProgressTracker.TotalFileCount,
                RestoreFilesList.GetAlreadyExistsCount(), new List<string>(RestoreNotes.Instance.RestoredToLocations)));
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
                handler(this, args);
        }
    }
}
