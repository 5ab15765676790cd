using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using SOLROTIA.Messaging;
using SolmeRen.Messaging;
using SolmeRen.Threading;

namespace SolmeRen.Workers
{
    /// <summary>
    /// Watches the network: while this computer has no network connection, a message says that
    /// backup waits for one; it goes once the computer is connected again.
    /// </summary>
    public class ConnectionMonitor : ClientAppWorkerThread
    {
        private const int CheckIntervalMS = 60 * 1000;

        public ConnectionMonitor()
            : base("ConnectionMonitor", ThreadPriority.BelowNormal)
        {
        }

        protected override void DoThreadWork(DoWorkEventArgs args)
        {
            while (!Cancel)
            {
                bool offline = !NetworkInterface.GetIsNetworkAvailable();
                bool shown = ClientMessageBroker.Instance.GetMessage(MessageKeys.OfflineMessageKey) != null;
                if (offline && !shown)
                {
                    ClientMessageBroker.Instance.AddMessage(MessageKeys.OfflineMessageKey, MessageType.ServicesStopped, MessagePriority.High, MessageScope.Device,
                        "This computer is not connected to a network. Your files will be backed up once it is connected again.");
                }
                else if (!offline && shown)
                {
                    ClientMessageBroker.Instance.RemoveMessage(MessageKeys.OfflineMessageKey);
                }
                Thread.Sleep(CheckIntervalMS);
            }
        }
    }
}
