/*
 * Defines the numeric codes the P2P layer works with: callback kinds, log levels, connection, send
 * and registration results, message and packet types, relay modes and fixed sizes. Several enums
 * add alias members that reuse an existing value. An alias and its target compare equal and cannot
 * be told apart once stored, and converting such a value to text may give either name.
 * P2PConstants holds the limits on incoming connections.
 */
namespace SOLROTIA.P2P
{
    public enum AcceptedMessageMode
    {
        SetAcceptedMessage = 1,
        AddAcceptedMessage = 2,
        RemoveAcceptedMessage = 3,
    }

    public enum CallbackType
    {
        ReceiveMessage = 1,
        LogMessageCB = 2,
        SipStatus = 3,
        ConnectionType = 4,
        FirewallType = 5,
        RestartService = 6,
        GetRelayPeerName = 7,
        CanIDoRelay = 8,
        GetBWTestingPeer = 9,
    }

    public enum LogType
    {
        LogError = 0,
        LogWarn = 1,
        LogInfo = 2,
        LogDebug = 3,
        LogFatal = 4,
    }

    /// <summary>
    /// ConnectionPending (-1) sits outside the result range. The real outcomes run from 0 to 23.
    /// </summary>
    public enum P2PConnectionResult
    {
        ConnectionPending = -1,
        ConnectionSucceeded = 0,
        PeerAlreadyConnected = 1,
        TooManyIncomingConnection = 2,
        IAmRestoring = 3,
        OpenIncomingFailed = 4,
        ReDoingNatCheck = 5,
        NotRegisteredYet = 6,
        SRServerConnectionBroken = 7,
        ReceiverAlreadyClosed = 8,
        OpenConnectionTimedOut = 9,
        RelayConnectionFailure = 10,
        UDTConnectionFailure = 11,
        PeerNotOnline = 12,
        NoSlotLeftInConnPool = 13,
        RemotePeerInTheWrongState = 14,
        ConnectedButTypeNotSet = 15,
        StunGetIpAddressFailed = 16,
        IAmRelayOnly = 17,
        UnknownConnectionError = 18,
        OpenConnectionException = 19,
        MsgTypesNotAccepted = 20,
        IDonotRelay = 21,
        BWTestingInProgress = 22,
        TooManyIncomingConnectionDecidedBySRS = 23,
        /// <summary>
        /// Equals one past the last real code (23), so it gives the number of codes from 0 upward
        /// rather than naming an outcome.
        /// </summary>
        P2PConnResultTotalSize = 24,

        // The names the engine's callers use for the codes above.
        Success = ConnectionSucceeded,
        /// <summary>
        /// Because these aliases share values with the codes above, a switch cannot have separate
        /// cases for an alias and its target. For example, RelayBrokerException,
        /// RelayInvalidLicense and FailNoContactWithRelay are all 10, the same as
        /// RelayConnectionFailure.
        /// </summary>
        DirectConnectFail = UDTConnectionFailure,
        RelayReceiverNotFound = PeerNotOnline,
        RelayBrokerException = RelayConnectionFailure,
        RelayInvalidLicense = RelayConnectionFailure,
        FailNoContactWithRelay = RelayConnectionFailure,
        ConnectionCancelled = OpenConnectionTimedOut,
    }

    /// <summary>
    /// Incoming connections are capped separately: 5 for transfers and 60 for all other kinds.
    /// </summary>
    internal static class P2PConstants
    {
        public const int MaxIncomingTransferConnection = 5;
        public const int MaxIncomingOtherConnections = 60;
    }

    /// <summary>
    /// The numbering has gaps (8, 12, 14 to 17, and 22 to 30 are unused), so these values cannot be
    /// used as dense array indexes.
    /// </summary>
    public enum P2PMessageType
    {
        BackupTransfer = 1,
        RestoreTransfer = 2,
        RestoreAllRequest = 3,
        RestoreTheseRequest = 4,
        RestoreAllExceptRequest = 5,
        ResumeRestoreRequest = 6,
        CancelRestoreRequest = 7,
        ErasedAhead = 9,
        RestoreTransferComplete = 10,
        ServerRestoreRequest = 11,
        StoredFrags = 13,
        RSVRequest = 18,
        RSVResponse = 19,
        DeleteStoredFrags = 20,
        P2PLoggingRequest = 21,
        BWTestingPacket = 31,

        // The names the engine's callers use for the types above. The heartbeater's storage
        // switch is the backup transfer; its other types are the ones a machine always serves.
        RestoreThese = RestoreTheseRequest,
        CancelRestore = CancelRestoreRequest,
        RequestAllFrags = RestoreAllRequest,
        SupernodeHeartbeat = BackupTransfer,
        UDPTest = BWTestingPacket,
        Test = ErasedAhead,
        UpdateNowRequest = DeleteStoredFrags,
        VersionCheckRequest = RestoreTheseRequest,
        InitVersionCatalogRequest = RSVRequest,
        InitVersionCatalogResultRequest = RSVResponse,
        StatusRequest = CancelRestoreRequest,
    }

    /// <summary>
    /// Zero means success and every failure is negative, so callers can test for a result below
    /// zero.
    /// </summary>
    public enum P2PSendMsgResult
    {
        Succeeded = 0,
        ValidUserNotFound = -1,
        MessageTooBig = -2,
        ConnectionBroken = -3,
        Timeout = -4,
        TransportSendMsgError = -5,
    }

    /// <summary>
    /// Pending (-1) and Challenging (1) are intermediate states. UnknownError is set apart at 100.
    /// </summary>
    public enum RegisterResult
    {
        Pending = -1,
        Success = 0,
        Challenging = 1,
        AuthFailed = 2,
        ConnectionFailed = 3,
        DoubleRegistration = 4,
        RelayServerOverload = 5,
        UnknownError = 100,
    }

    public enum RelayMode
    {
        RM_No_Relay = 0,
        RM_Relay_If_Neccesary = 1,
        RM_Relay_Forced = 2,

        // The names the engine's callers use for the modes above.
        NoRelay = RM_No_Relay,
        NeverRelay = RM_No_Relay,
        Allowed = RM_Relay_If_Neccesary,
        Normal = RM_Relay_If_Neccesary,
        OutboundOnly = RM_Relay_If_Neccesary,
        LifeboatManagedStorageOnly = RM_Relay_If_Neccesary,
        ForceRelay = RM_Relay_Forced,
        RelayOnly = RM_Relay_Forced,
    }

    /// <summary>
    /// Values 1 to 8 belong to the server and relay exchange, and 101 to 109 to the transport.
    /// PT_Invalid (-1) lies outside both ranges.
    /// </summary>
    public enum SRPacketTypes
    {
        PT_Invalid = -1,
        PT_SR_Register = 1,
        PT_SR_RegisterResponse = 2,
        PT_SR_Offer_Old = 3,
        PT_SR_Answer_Old = 4,
        PT_SR_RegisterRestore = 5,
        PT_SR_Offer = 6,
        PT_SR_Answer = 7,
        PT_Relay_Request = 8,
        PT_Transport_Message = 101,
        PT_Transport_Ack = 102,
        PT_Transport_AllDone = 103,
        PT_Transport_You_Port = 104,
        PT_Transport_Relay_Request = 105,
        PT_Transport_Relay_Response = 106,
        PT_SendingRate_Change = 107,
        PT_Bandwidth_Testing = 108,
        PT_Send_Me_Bandwidth_Testing = 109,
    }

    /// <summary>
    /// These members are used as integer sizes in bytes. A cast to int is needed wherever they
    /// enter arithmetic.
    /// </summary>
    public enum SharedConstants
    {
        SR_Username_Length = 37,
        SR_Challenge_Length = 36,
        SR_Challenge_Response_Length = 32,
        SR_PacketHeaderLength = 12,
        P2PMessage_ReservedBytes = 128,
    }
}
