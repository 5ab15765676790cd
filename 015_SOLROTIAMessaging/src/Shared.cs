namespace SOLROTIA.Messaging {
    /// <summary>
    ///     Indicates the relative importance of a message.
    /// </summary>
    public enum MessagePriority {
        /// <summary>
        ///     Medium.
        /// </summary>
        Medium = 0,
        /// <summary>
        ///     Low.
        /// </summary>
        Low,
        /// <summary>
        ///     High.
        /// </summary>
        High,
        // The names the desktop client (003) uses.
        Normal = Medium,
        Critical = High
    }

    /// <summary>
    /// The enum gives no explicit values, so Universal is 0 and the default. Reordering the members
    /// changes the number behind each name.
    /// </summary>
    public enum MessageScope {
        Universal,
        Process,
        // The names the desktop client (003) uses: only its own process, or everywhere.
        Local = Process,
        Device = Universal,
        User = Universal,
        Global = Universal,
        Domain = Universal,
        MessageCenter = Universal
    }

    /// <summary>
    ///     Distinguishes between kinds of messages that skins might want to handle differently.
    /// </summary>
    public enum MessageType {
        /// <summary>
        /// The values are implicit and run from 0. Adding a member anywhere but the end shifts the
        /// number of every member after it.
        /// </summary>
        ContactLANVADEX,
        Notification,
        BackupStatus,
        RestoreStatus,
        RestoreComplete,
        ServicesStopped,
        UpdateAvailable,
        TrialStatus,
        FreeLimitWarning,
        SleepModeWarning,
        Promotion,
        // The names the desktop client (003) uses.
        NewClient = ContactLANVADEX,
        GeneralMessage = Notification,
        InformationShort = Notification,
        BackupComplete = BackupStatus,
        Info = BackupStatus,
        Inform = RestoreStatus,
        NotifyUser = RestoreComplete,
        ClientError = ServicesStopped,
        ClientUpdate = UpdateAvailable,
        UpgradeMessage = TrialStatus,
        StorageExceededMessage = FreeLimitWarning,
        SleepMode = SleepModeWarning,
        SleepModeDetectedMessage = SleepModeWarning,
        PromotionMessage = Promotion
    }
}
