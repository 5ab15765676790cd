/*
 * Holds two separate helpers. StorageStateHelper records whether this machine offers storage,
 * switches acceptance of RequestAllFrags messages to match, and reports the state to the
 * maintenance server. ProfileThread runs the UpdateProfile task repeatedly through a
 * TaskAdministrator.
 */
using SOLROTIA.Common;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.MaintenanceService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance.ScheduledTasks;
using SOLROTIA.P2P;

namespace SOLROTIA.Listener
{
    class StorageStateHelper
    {
        static readonly object StorageStateSyncRoot = new object();
        /// <summary>
        /// Before the first UpdateStorageState call this holds StorageState's default value, which
        /// is what HasStorageStateChanged compares against.
        /// </summary>
        static StorageState LastStorageState;

        public static void UpdateStorageState(bool allow)
        {
            var toSet = allow ? StorageState.Active : StorageState.Unavailable;

            // Only the field write is locked; the message-type change and the server call below
            // run outside the lock.
            lock(StorageStateSyncRoot)
            {
                LastStorageState = toSet;
            }
            if (allow)
                P2PTransportProxy.Instance.AddAcceptedMessageTypes( P2PMessageType.RequestAllFrags );
            else
                P2PTransportProxy.Instance.RemoveAcceptedMessageTypes( P2PMessageType.RequestAllFrags );

            using (var adminProxy = new MaintenanceProxyWrapper(new Common.Credentials(CurrentConfig.Instance.MachineStorageName.ToString(),
                CurrentConfig.Instance.MachinePassword)))
            {
                adminProxy.SetStorageState2(toSet);
            }          

        }

        /// <summary>
        /// True when allow maps to a different state than the last one set; for example, last
        /// Active with allow false gives Unavailable, so the result is true.
        /// </summary>
        public static bool HasStorageStateChanged(bool allow)
        {
            lock (StorageStateSyncRoot)
            {
                var newState = allow ? StorageState.Active : StorageState.Unavailable;
                return LastStorageState != newState;
            }
        }
    }

   public class ProfileThread: WorkerThread
    {
        TaskAdministrator taskAdmin;
        public ProfileThread()
            : base("Profile")
        {
            taskAdmin = new TaskAdministrator(ThreadCanceller, false);
        }
        protected override void DoWork()
        {
            // Clearing first keeps a repeated DoWork from holding a second UpdateProfile task.
            taskAdmin.Clear();
            taskAdmin.AddTask(new UpdateProfile(ThreadCanceller));

            taskAdmin.RunTasksInfinite();
        }
    }
}
