/*
 * Constant message keys, each a public string, for the backup client's status notifications. Most
 * are GUID-formatted strings; the last three use their own names as the value.
 */
using SOLROTIA.Messaging;

namespace SolmeRen.Messaging
{
    public sealed class MessageKeys
    {
        public const string UpdateAvailMessageKey = "E45FA40D-4EE8-4020-986D-29B95C006699";
        public const string ServicesStoppedMessageKey = "AE81F0C1-90C5-4baa-9F85-E2A26B8C8BBF";
        public const string ServiceUnreachableMessageKey = "17FA1103-7455-479f-8A67-F3A532FF6A8C";
        public const string OfflineMessageKey = "E1A0FEA2-CFCE-4691-B279-3CD154DA61FA";
        public const string BackupStatusMessage25Key = "83102F12-EC69-49ED-AD3B-1720805C5FBA";
        public const string BackupStatusMessage50Key = "A9959EE2-DF3C-4C3A-8E5D-415CFE597E5F";
        public const string BackupStatusMessage75Key = "49DE59E3-F83E-459F-8B4A-DF4E558D19D2";
        public const string BackupStatusMessage100Key = "4F6AAC1D-48EC-4DE2-897B-FD4E34BD1060";
        /// <summary>
        /// The keys from here down are plain names rather than GUID-formatted strings. Anything
        /// comparing keys must use the exact text.
        /// </summary>
        public const string HasExceedBackupLimitKey = "HasExceedBackupLimitKey";
        public const string WillExceedBackupLimitKey = "WillExceedBackupLimitKey";
        public const string SleepModeEnabledKey = "SleepModeEnabledKey";
    }
}
