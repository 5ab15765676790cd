using System.ComponentModel;
using System.Threading;
using SOLROTIA.Common.Services;
using SOLROTIA.Messaging;
using SolmeRen.Messaging;
using SolmeRen.Threading;

namespace SolmeRen.Workers
{
    /// <summary>
    /// Watches the backup service: while it is stopped, and backup is not paused by the user, a
    /// message says that files are not being backed up; it goes once the service runs again.
    /// </summary>
    public class ServiceMonitor : ClientAppWorkerThread
    {
        private const int CheckIntervalMS = 30 * 1000;
        private volatile bool _paused;

        public ServiceMonitor()
            : base("ServiceMonitor", ThreadPriority.BelowNormal)
        {
        }

        public void Pause()
        {
            _paused = true;
        }

        public void Resume()
        {
            _paused = false;
        }

        protected override void DoThreadWork(DoWorkEventArgs args)
        {
            while (!Cancel)
            {
                bool stopped = !_paused && !ServiceOperations.IsBackupServiceRunning();
                bool shown = ClientMessageBroker.Instance.GetMessage(MessageKeys.ServicesStoppedMessageKey) != null;
                if (stopped && !shown)
                {
                    ClientMessageBroker.Instance.AddMessage(MessageKeys.ServicesStoppedMessageKey, MessageType.ServicesStopped, MessagePriority.High, MessageScope.Device,
                        "The TormeTec backup service is not running, so your files are not being backed up.");
                }
                else if (!stopped && shown)
                {
                    ClientMessageBroker.Instance.RemoveMessage(MessageKeys.ServicesStoppedMessageKey);
                }
                Thread.Sleep(CheckIntervalMS);
            }
        }
    }
}
