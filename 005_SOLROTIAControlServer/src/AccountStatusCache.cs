/*
 * Holds one account status fetched from the profile service and hands it out until it is twelve
 * hours old; the next read after that fetches it again, and ForceStatusUpdate fetches at once. A
 * fetch that returns null keeps the previous status but still resets the timer, so the old value
 * is served for another full interval.
 */
using System;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Config;
using SOLROTIA.Common;
using SOLROTIA.ControlServer.ProfileService;

namespace SOLROTIA.ControlServer
{
    /// <summary>
    /// Caches the Account Status
    /// </summary>
    public static class AccountStatusCache
    {
        static readonly TimeSpan UpdateInterval = new TimeSpan(12, 0, 0); //12 Hours

        /// <summary>
        /// Served only while no fetch has returned a status; FreeSpace -1 makes the rule engine
        /// treat the account as unbounded.
        /// </summary>
        static AccountStatus2 _currentStatus = new AccountStatus2
        {
            FreeSpace = -1,
            FreeTime = -1,
            MachineStatusTypeID = (int)Shared.MachineStatusType.Active,
            StartDateUTC = DateTime.Now         
        };
        static DateTime? LastUpdated = new Nullable<DateTime>();

        public static AccountStatus2 CachedStatus
        {
            get
            {
                // LastUpdated starts null, so the first read always fetches; a status stamped at
                // 08:00 is refetched by the first read after 20:00.
                if (_currentStatus == null || !LastUpdated.HasValue || LastUpdated.Value.Add(UpdateInterval) < DateTime.Now)
                {
                    UpdateAccountStatus();
                }
                return _currentStatus;
            }
        }

        public static void ForceStatusUpdate()
        {
            AccountStatusCache.UpdateAccountStatus();
        }

        private static void UpdateAccountStatus()
        {
            using (ProfileProxyWrapper profileProxy = new ProfileProxyWrapper(new SOLROTIA.Common.Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                var accountStatus = profileProxy.GetAccountStatus();

                if (accountStatus != null)
                    _currentStatus = accountStatus;

                LastUpdated = DateTime.Now;
            }
        }

    }
}
