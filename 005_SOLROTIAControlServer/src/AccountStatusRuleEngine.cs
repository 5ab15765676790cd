/*
 * Turns an account status from the profile server into a ClientFeatureStatus of three flags and
 * answers size-limit questions about it. GetFeatures picks a result from the machine status type.
 * Only Active accounts reach HandleActiveAccount, which compares the locally recorded protected
 * and pending bytes with the FreeSpace quota in gigabytes. A FreeSpace of zero or less means no
 * size limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.Shared;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.ControlServer
{
    /// <summary>
    /// The AccountStatusRuleEngine is responsible for determining the ClientFeatureStatus based on the
    /// values from the AccountStatus (which is from the profile server).
    /// </summary>
    public class AccountStatusRuleEngine
    {
        public static ClientFeatureStatus GetFeatures(AccountStatus2 status, OperationCanceller canceller)
        {
            // An unknown status ID throws, so callers get an exception rather than any feature
            // set.
            switch ((MachineStatusType)status.MachineStatusTypeID)
            {
                case MachineStatusType.Canceled:
                case MachineStatusType.EmailVerificationOpen:
                case MachineStatusType.EmailVerificationExpired:
                case MachineStatusType.InActive:
                    return new ClientFeatureStatus(false, false, false);
                case MachineStatusType.Active:
                    return HandleActiveAccount(status, canceller);
                case MachineStatusType.Expired:
                    return new ClientFeatureStatus(false, true, false);
                case MachineStatusType.BackupSuspended:
                    return new ClientFeatureStatus(false, false, false);
                default:
                    throw new NotImplementedException("Invalid machine status type received from server");
            }
        }

        public static bool AllowRestore(AccountStatus2 status)
        {
            // A null status allows restore, so restore is permitted before any status is known.
            return status == null || status.MachineStatusTypeID == (int)MachineStatusType.Active;
        }

        public static bool IsBoundBySizeLimit(AccountStatus2 status)
        {
            // FreeSpace 5 bounds the account; 0, or the cache's default of -1, means unlimited,
            // and a null status also counts as unbounded.
            return status != null && status.FreeSpace > 0;
        }

        public static bool HasExceedBackupLimit(AccountStatus2 status, long protectedSizeBytes)
        {
            if (IsBoundBySizeLimit(status))
            {
                // The cast makes the product 64-bit. With FreeSpace 5 the limit is 5 × 1073741824
                // = 5368709120 bytes, and reaching exactly that already counts as exceeded.
                long limitBytes = (long)(status.FreeSpace) * 1024L * 1024L * 1024L; // GigaBytes to Bytes
                return protectedSizeBytes >= limitBytes;
            }
            else
                return false;
        }

        /// <summary>
        /// Same comparison as HasExceedBackupLimit, applied to a size the caller passes in rather
        /// than the current protected total.
        /// </summary>
        public static bool WillExceedBackupLimit(AccountStatus2 status, long potentialSizeBytes)
        {
            if (IsBoundBySizeLimit(status))
            {
                long limitBytes = (long)(status.FreeSpace) * 1024L * 1024L * 1024L;
                return potentialSizeBytes >= limitBytes;
            }
            else
                return false;
        }

        private static ClientFeatureStatus HandleExpiredAccount(AccountStatus2 status)
        {
            if (!IsBoundBySizeLimit(status))
            {
                return new ClientFeatureStatus(false, false, false);
            }
            else if (status != null && status.StartDateUTC.AddDays(((double)status.FreeTime) * 2) < DateTime.UtcNow)
            {
                return new ClientFeatureStatus(false, false, false); //Past the cutoff time
            }
            return new ClientFeatureStatus(false, true, false);
        }

        private static ClientFeatureStatus HandleActiveAccount(AccountStatus2 status, OperationCanceller canceller)
        {
            // Unbounded accounts get all three features without touching the database. Only
            // bounded accounts run the byte-total query, which is passed the canceller.
            if (!IsBoundBySizeLimit(status))
            {
                return new ClientFeatureStatus(true, true, true);
            }
            else if (HasExceedBackupLimit(status, SOLROTIA.Database.Backup.List.ClientSourceFilesList.GetTotalProtectedAndPendingTransBytes(canceller)))
            {
                return new ClientFeatureStatus(false, true, true); //Can not perform or schedule a backup but can view the server
            }

            return new ClientFeatureStatus(true, true, true);
        }
    }
}
