using System;
using System.Timers;
using SOLROTIA.Common.DataTypes;
using SOLROTIA.ControlServer;
using SOLROTIA.Logging;
using SOLROTIA.Messaging;
using SolmeRen.Messaging;

namespace SolmeRen.Workers
{
    /// <summary>
    /// Compares the backup with the account's storage allowance (AccountStatus FreeSpace, in MB;
    /// -1 means no limit) once at start and then every CheckInterval: when the protected bytes have
    /// reached it, or the files chosen for backup will not fit in it, the matching message is
    /// posted and the other one removed.
    /// </summary>
    public class AccountStatusMonitor
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);
        private const long BytesPerMB = 1000000;
        private readonly Timer _timer = new Timer(CheckInterval.TotalMilliseconds);

        public static bool StorageLimitReached { get; private set; }
        public static bool WillExceedStorageLimit { get; private set; }

        public void Start()
        {
            _timer.Elapsed += (sender, e) => Check();
            _timer.Start();
            Check();
        }

        private static void Check()
        {
            try
            {
                int freeSpace = AccountStatusCache.CachedStatus.FreeSpace;
                SimpleBackupStats stats = DatabaseProxy.GetStatus();
                if (stats == null)
                    return;

                long limit = freeSpace * BytesPerMB;
                StorageLimitReached = freeSpace >= 0 && stats.ProtectedBytes >= limit;
                WillExceedStorageLimit = freeSpace >= 0 && !StorageLimitReached && stats.TotalBytes > limit;

                Post(MessageKeys.HasExceedBackupLimitKey, StorageLimitReached, "Your backup has reached the storage limit of your account.");
                Post(MessageKeys.WillExceedBackupLimitKey, WillExceedStorageLimit, "The files chosen for backup will exceed the storage limit of your account.");
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.GenericClientApp, "Error checking the account storage limit.", ex);
            }
        }

        private static void Post(string key, bool show, string text)
        {
            bool shown = ClientMessageBroker.Instance.GetMessage(key) != null;
            if (show && !shown)
                ClientMessageBroker.Instance.AddMessage(key, MessageType.StorageExceededMessage, MessagePriority.High, MessageScope.Device, text);
            else if (!show && shown)
                ClientMessageBroker.Instance.RemoveMessage(key);
        }
    }
}
