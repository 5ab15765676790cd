/*
 * Wraps the managed P2P transport behind one eagerly created instance. Register signs in through
 * P2PController under a shared lock, then runs NAT detection and bandwidth testing. It also starts
 * a one-shot 60-second heartbeat timer, which re-registers after a drop and uploads collected
 * stats while registered. Close marks the proxy paused, closes every open RemotePeer and closes
 * P2PController under the same lock. Connections live in a static dictionary keyed by target name,
 * and opening, sending and closing go through helpers that log failures and count exceptions. Lock
 * timeouts, long runs of failed registers, repeated exceptions and a RestartService callback all
 * raise NeedToRestart.
 */
namespace SOLROTIA.P2P
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using SOLROTIA.Logging;
    using SOLROTIA.P2P.Message;
    using SOLROTIA.Config;
    using SOLROTIA.Shared;
    using SOLROTIA.Shared.Stats;

    /// <summary>
    /// P2P transport proxy
    /// </summary>
    public unsafe class P2PTransportProxy
    {
        /// <summary>
        /// Starts at 1.0 and changes only by halving, or by doubling while below 1.0. It therefore
        /// stays a power of two no greater than 1.0.
        /// </summary>
        private float peerSendingRateRatio = 1.0f;

        /// <summary>
        /// Counts register attempts in a row that did not return Success. It is reset to 0 only by
        /// a successful register, and past 60 it raises NeedToRestart.
        /// </summary>
        private static int ConsectiveRegisterFailedCount = 0;
        
        /// <summary>
        /// Static delegate wrapping CallbackHook, kept in a field so one delegate object is reused
        /// for the life of the type.
        /// </summary>
        private static unsafe CppCallBackDel CppCallBackDelegate = CallbackHook;

        /// <summary>
        /// This SRS password extended from machine password can be shared
        /// between transport proxy and p2p proxy.
        /// </summary>
        public string SRSPassword
        {
            get
            {
                // Recomputed on every read from the stored password and the user GUID in its
                // default string form, so it follows any later change to userName.
                return SRSConverter.GetSRSPassword(this.password, this.userName.ToString());
            }
        }

        /// <summary>
        /// Initialize the transport proxy dll. Before calling any methods of the transport, it must be intialized. It's a singleton class
        /// </summary>
        public static P2PTransportProxy Instance
        {
            // Returns the single instance created by the static initializer of _instance; the
            // private constructor allows no other.
            get { return _instance; }
        }

        /// <summary>
        /// Serializes _Register and _Close. Both wait up to LockTimeout, 300 * 1000 ms = 300
        /// seconds, and on timeout raise NeedToRestart instead of proceeding.
        /// </summary>
        private static object RegisterAndCloseLock = new object();
        private static int LockTimeout = 300*1000;

        /// <summary>
        /// Incremented by ExceptionInNative on each caught exception and never reset. The seventh
        /// exception and each one after it raise NeedToRestart.
        /// </summary>
        private int exceptionInNativeCount;

        /// <summary>
        /// Static fields initialize in textual order, so this runs before AcceptedTypes and
        /// OpenPeers further down are assigned. The constructor must not touch those two lists,
        /// because they are still null at that point.
        /// </summary>
        private static P2PTransportProxy _instance = new P2PTransportProxy();

        /// <summary>
        /// True if the client is already registered on the SRS
        /// </summary>
        public bool IsRegistered { get; private set; }

        /// <summary>
        /// Firewall type
        /// </summary>
        public int FirewallType { get; private set; }

        /// <summary>
        /// Udp Firewall type
        /// </summary>
        public string UdpFirewallType { get; private set; }

        /// <summary>
        /// Read from the latest BandwidthTesting object; it is 0 until DoBandwidthTesting has run
        /// outside restore mode.
        /// </summary>
        public int UploadBW
        {
            get
            {
                if (this.bandwidthTesting != null)
                {
                    return this.bandwidthTesting.UploadBW;
                }
                return 0;
            }
        }

        /// <summary>
        /// Same source and rule as UploadBW: 0 until a BandwidthTesting object exists.
        /// </summary>
        public int DownloadBW
        {
            get
            {
                if (this.bandwidthTesting != null)
                {
                    return this.bandwidthTesting.DownloadBW;
                }
                return 0;
            }
        }

        /// <summary>
        /// True only while GetBandwidth runs. Its finally block sets it back to false even when
        /// GetBandwidthInfo throws.
        /// </summary>
        public bool BWTestingInProgress { get; private set; }

        /// <summary>
        /// Add and remove swap the handler list in f with a compare-and-exchange loop. The loop
        /// retries when another thread changed f between the read and the swap, so concurrent
        /// subscribes lose no handler.
        /// </summary>
        public event EventHandler<EventArgs> NeedToRestart
        {
            add
            {
                EventHandler<EventArgs> eventHandler = this.f;
                EventHandler<EventArgs> objA;
                do
                {
                    objA = eventHandler;
                    EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Combine(objA, value);
                    // CompareExchange returns the value f held. If that differs from objA, the
                    // swap did not happen and the loop retries with the newer list.
                    eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.f, value2, objA);
                }
                while (eventHandler != objA);
            }
            remove
            {
                EventHandler<EventArgs> eventHandler = this.f;
                EventHandler<EventArgs> objA;
                do
                {
                    objA = eventHandler;
                    EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Remove(objA, value);
                    eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.f, value2, objA);
                }
                while (eventHandler != objA);
            }
        }

        /// <summary>
        /// Backing delegate for NeedToRestart. It is null when nobody has subscribed, and
        /// RestartServiceOrApp then does nothing.
        /// </summary>
        private EventHandler<EventArgs> f;

        /// <summary>
        /// Records which method holds RegisterAndCloseLock: 1 for _Close, 2 for _Register, 0 when
        /// free. It is only read for the lock-timeout warning.
        /// </summary>
        private int lockOwner = 0;

        /// <summary>
        /// Dispatches received messages by type; ReceiveMessage hands every incoming message to it.
        /// </summary>
        public MessageRecvEventFactory Events;

        private P2PTransportProxy()
        {
            this.Events = new MessageRecvEventFactory();
            // Subscribed here, so the logging handler is attached exactly once, for the single
            // instance.
            Events.RecvP2PLoggingRequest += new EventHandler<P2PMessageRecvEventArgs>(P2PLoggingHandler.Events_RecvP2PLoggingRequest);
            this.UdpFirewallType = "";
            // -3 and an empty string mean no firewall type has been reported yet.
            // DoNatTypeChecking or the FirewallType callback overwrites them.
            this.FirewallType = -3;
            // Both app settings must be present to be used. MachineStorageName must parse as a
            // GUID; otherwise the Guid constructor throws, which fails the static initialization
            // of the whole type.
            if ((ConfigurationManager.AppSettings["MachineStorageName"] != null) && (ConfigurationManager.AppSettings["MachineStoragePassword"] != null))
            {
                this.userName = new Guid(ConfigurationManager.AppSettings["MachineStorageName"]);
                this.password = ConfigurationManager.AppSettings["MachineStoragePassword"];
            }
            else
            {
                this.userName = SOLROTIA.Config.CurrentConfig.Instance.MachineStorageName;
                this.password = SOLROTIA.Config.CurrentConfig.Instance.MachinePassword;
            }
       }

        /// <summary>
        /// Check to see if there is anything need to be done.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void DoHeartbeatCheck(Object sender, ElapsedEventArgs e)
        {
            // A dropped signalling connection counts as signed out, so the heartbeat signs in again.
            if (!P2PController.IsRegistered)
                this.IsRegistered = false;
            // Runs on a thread-pool thread when the one-shot timer fires. While paused it only
            // logs, and while unregistered it retries _Register with the restore flag from the
            // last Register call. Otherwise it uploads stats once Globals.StatsUploadInterval has
            // passed since lastStatsTime.
            try
            {
            if (_bPaused)
            {
                LANVADEXLogger.Debug(LogKey.P2PServices, @"SOLROTIA.P2P heartbeatChecker: P2PTransportProxy is paused");
            }
            else if (!IsRegistered)
            {
                LANVADEXLogger.Debug(LogKey.P2PServices, @"SOLROTIA.P2P heartbeatChecker: srs thread stopped, re register");
                // Re-registering also reruns NAT detection and, outside restore mode, bandwidth
                // testing, because _Register does both after a success.
                this._Register(_bIsRestore);
            }
            else
            {
                LANVADEXLogger.Debug(LogKey.P2PServices, @"SOLROTIA.P2P heartbeatChecker: everything is fine");
                TimeSpan elapsedTimeSinceLastStatsUpload = DateTime.Now - this.lastStatsTime;
                if (elapsedTimeSinceLastStatsUpload >= Globals.StatsUploadInterval)
                {
                    P2PStatsDTO p2pStatsToUpload = new P2PStatsDTO();
                    // GetP2PStatsFromCPP swaps the counters out before the upload. If
                    // UploadP2PStats then throws, the catch logs it and lastStatsTime stays
                    // unchanged, so the next heartbeat uploads only the counts gathered after the
                    // swap.
                    if (GetP2PStatsFromCPP(ref p2pStatsToUpload.SuccessfulConn,
                        ref p2pStatsToUpload.FailedConn,
                        ref p2pStatsToUpload.SuccessfulSend,
                        ref p2pStatsToUpload.FailedSend,
                        ref p2pStatsToUpload.bytesRelayed,
                        ref p2pStatsToUpload.KBytesSent,
                        ref p2pStatsToUpload.KBytesRecved,
                        ref p2pStatsToUpload.MsgSentKB,
                        ref p2pStatsToUpload.MsgRecvedKB,
                        ref p2pStatsToUpload.TransferSentKB,
                        ref p2pStatsToUpload.TransferRecvedKB,
                        ref p2pStatsToUpload.RestoreSentKB,
                        ref p2pStatsToUpload.RestoreRecvedKB,
                        ref p2pStatsToUpload.MiscSentKB,
                        ref p2pStatsToUpload.MiscRecvedKB,
                        ref p2pStatsToUpload.SendingBRKBS))
                    {
                        LANVADEXLogger.Debug(LogKey.P2PServices, @"SOLROTIA.P2P heartbeatChecker: reporting p2p stats");
                        // Credentials come from CurrentConfig here, not from userName and
                        // password, which may have been read from app settings instead.
                        var creds = new SOLROTIA.Common.Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword);
                        
                        using (var statsProxy = new SOLROTIA.ControlServer.ProxyWrapper.StatsProxyWrapper(creds))
                        {
                             statsProxy.UploadP2PStats(p2pStatsToUpload);
                        }
                        // Advanced only after a completed upload, so a failed upload is retried on
                        // the next heartbeat, about 60 seconds later.
                        this.lastStatsTime = DateTime.Now;
                    }
                }
            }

            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, @"SOLROTIA.P2P heartbeatChecker: heartbeat check failed", ex);
            }

            // Re-arms the one-shot timer, also after an exception in the checks above.
            this._HeartbeatChecker.Start();
        }

        public void Close()
        {
            // Setting _bPaused first stops the heartbeat from re-registering once _Close has
            // cleared IsRegistered. The timer keeps firing and only logs.
            this._bPaused = true;
            this._Close();
        }

        private void _Close()
        {
            if (Monitor.TryEnter(RegisterAndCloseLock, LockTimeout))
            {
                this.lockOwner = 1;
                if (!this.IsRegistered)
                {
                    LANVADEXLogger.Debug(LogKey.P2PServices, @"p2pTransport::Close, already closed");
                }
                else
                {
                    try
                    {
                        // Cleared before Pause so the proxy reads as unregistered even if Pause
                        // throws. From then on, SendData, OpenConnection and CloseConnection
                        // return early.
                        this.IsRegistered = false;
                        Pause();
                        LANVADEXLogger.Debug(LogKey.P2PServices, @"p2pTransport Paused");
                    }
                    catch (Exception ex)
                    {
                        LANVADEXLogger.Error(LogKey.P2PServices, @"Error Pausing P2P Transport.", ex);
                        ExceptionInNative();
                    }
                }
                this.lockOwner = 0;
                Monitor.Exit(RegisterAndCloseLock);
            }
            else
            {
                LANVADEXLogger.Warn(LogKey.P2PServices, "Lock timeout for p2pTransport::Close owner:" + this.lockOwner);
                RestartServiceOrApp();
            }
        }

        /// <summary>
        /// Register the transport proxy with the sip and stun server
        /// </summary>
        public void Register(bool isRestore=false)
        {
            // Clears the pause and stores isRestore, so later heartbeat re-registers use the same
            // mode.
            this._bPaused = false;
            this._bIsRestore = isRestore;
            this._Register(isRestore);
            if (this._HeartbeatChecker == null) 
            {
                // Created only on the first Register. With AutoReset false it fires once, 60
                // seconds later, and DoHeartbeatCheck restarts it at its end, so each check starts
                // 60 seconds after the previous one finished.
                this._HeartbeatChecker = new System.Timers.Timer(60000d);
                this._HeartbeatChecker.Enabled = true;
                this._HeartbeatChecker.AutoReset = false;
                this._HeartbeatChecker.Elapsed += new ElapsedEventHandler(DoHeartbeatCheck);
            }

            
        }

        public void _Register(bool isRestore)
        {
            // Called by Register and by the heartbeat. Only a RegisterResult.Success from
            // RegisterHelper sets IsRegistered; any other result or an exception leaves it false.
            if (Monitor.TryEnter(RegisterAndCloseLock, LockTimeout))
            {
                this.lockOwner = 2;
                if (IsRegistered)
                {
                    LANVADEXLogger.Debug(LogKey.P2PServices, @"p2pTransport::Register, already registered");
                }
                else
                {
                    try
                    {
                        IsRegistered = (RegisterHelper(isRestore) == RegisterResult.Success);
                    }
                    catch (Exception ex)
                    {
                        LANVADEXLogger.Error(LogKey.P2PServices, @"Error register P2P Transport.", ex);
                        ExceptionInNative();
                    }
                }
                // The lock is released before NAT detection and bandwidth testing, so those slow
                // steps do not block Close.
                this.lockOwner = 0;
                Monitor.Exit(RegisterAndCloseLock);
                if (IsRegistered)
                {
                    DoNatTypeChecking();
                }
                // Checked again because Close, or a SipStatus callback with a non-positive value,
                // can clear IsRegistered while NAT detection runs.
                if (IsRegistered)
                {
                    this.DoBandwidthTesting();
                }
            }
            else
            {
                LANVADEXLogger.Warn(LogKey.P2PServices, "Lock timeout for p2pTransport::Register owner:" + this.lockOwner);
                RestartServiceOrApp();
            }
 
            LANVADEXLogger.Debug(LogKey.P2PServices, @"p2pTransport Registered " + IsRegistered);
        }

        /// <summary>
        /// Checks if a connection to the mentioned peer already exists for any other purpose
        /// </summary>
        /// <param name="targetUserName">target peer to be checked for</param>
        /// <returns>true if connection already exists</returns>
        public bool IsConnectionInUse(string targetUserName)
        {
            // A null targetUserName throws NullReferenceException from ToCharArray. The lookup is
            // an exact, case-sensitive key match in OpenPeers.
            return IsConnectionInUse(targetUserName.ToCharArray());
        }

        /// <summary>
        /// Reset the list of accepted message type
        /// </summary>
        /// <param name="types"></param>
        public void SetAcceptedMessageTypes(params P2PMessageType[] types)
        {
            // Replaces the accepted list, then re-adds the two request types. For example, passing
            // A and B leaves A, B, ResumeRestoreRequest, P2PLoggingRequest.
            SetAcceptedMessageTypes(types, types.Length, AcceptedMessageMode.SetAcceptedMessage);
            //resume restore request shouldn't block the queue
            AddAcceptedMessageTypes(P2PMessageType.ResumeRestoreRequest);
            //p2p logging request shouldn't block the queue
            AddAcceptedMessageTypes(P2PMessageType.P2PLoggingRequest);
        }
        /// <summary>
        /// Add list of accepted message type
        /// </summary>
        /// <param name="types"></param>
        public void AddAcceptedMessageTypes(params P2PMessageType[] types)
        {
            SetAcceptedMessageTypes(types, types.Length, AcceptedMessageMode.AddAcceptedMessage);
        }
        /// <summary>
        /// Remove list of accepted message type
        /// </summary>
        /// <param name="types"></param>
        public void RemoveAcceptedMessageTypes(params P2PMessageType[] types)
        {
            // Removal can also drop ResumeRestoreRequest or P2PLoggingRequest until the next
            // SetAcceptedMessageTypes adds them back.
            SetAcceptedMessageTypes(types, types.Length, AcceptedMessageMode.RemoveAcceptedMessage);
        }


        #region Bandwidth

        public bool GetBandwidth(out int uploadBW, out int downloadBW)
        {
            // GetBandwidthInfo always reports false with both values 0, so this returns false and
            // logs 0 kbps for both directions.
            bool ret = false;
            uploadBW = downloadBW = 0;
            BWTestingInProgress = true;
            try
            {
                ret = GetBandwidthInfo(out uploadBW, out downloadBW);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "exception in GetBandwidth", ex);
            }
            finally
            {
                BWTestingInProgress = false;
            }
            LANVADEXLogger.Debug(LogKey.P2PServices, "upload bandwidth " + uploadBW + "kbps download bandwidth " + downloadBW + "kbps");
            return ret;
        }

        /// <summary>
        /// attempt to do bandwidth testing
        /// </summary>
        public void DoBandwidthTesting()
        {
            try
            {
                // Skipped in restore mode. Otherwise each call replaces bandwidthTesting with a
                // new BandwidthTesting, and UploadBW and DownloadBW read from the newest one.
                if (!_bIsRestore)
                {
                    bandwidthTesting = new BandwidthTesting();
                    bandwidthTesting.DoBandwidthTesting();
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "cannot do bandwidth testing.", ex);
            }
        }
        #endregion
        #region peer sending rate control
        /// <summary>
        /// Helper function: to slow down the sending rate between peers
        /// </summary>
        public void SlowdownPeerSendingRate()
        {
            // There is no lower bound: from 1.0, successive calls give 0.5, 0.25, 0.125 and so on.
            this.peerSendingRateRatio = this.peerSendingRateRatio / 2.0f;
            ChangeSendingRate(this.peerSendingRateRatio);
        }

        public void SpeedupPeerSendingRate()
        {
            // Stops at 1.0: from 0.25, two calls give 0.5 and then 1.0, and a third returns
            // without calling ChangeSendingRate.
            if (this.peerSendingRateRatio >= 1.0f)
            {
                return;
            }
            this.peerSendingRateRatio = this.peerSendingRateRatio * 2.0f;
            ChangeSendingRate(this.peerSendingRateRatio);
        }
        #endregion
        /// <summary>
        /// Send the message to a targetpeer
        /// </summary>
        /// <param name="data">the data to be sent</param>
        /// <param name="length">length of byte array</param>
        /// <param name="targetpeer">name of the target peer</param>
        /// <param name="sendingRate">sending rate to target peer</param>
        /// <param name="droppedPackets">dropped packets since last sending</param>

        internal bool SendData(byte[] data, int length, string targetpeer, out int sendingRate, out int droppedPackets)
        {
            bool result = false;
            sendingRate = 0;
            droppedPackets = 0;
            try
            {
                // Both outputs stay 0 unless SendHelper sets them. When unregistered, this returns
                // false without touching OpenPeers.
                if (!IsRegistered)
                {
                    return false;
                }
                result = SendHelper(data, length, targetpeer, out sendingRate, out droppedPackets);
            }
            catch (Exception exception)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "Exception in SendData.", exception);
            }
          
            return result;
        }

        
        /// <summary>
        /// Open connection to another peer
        /// </summary>
        /// <param name="targetPeer"></param>
        /// <param name="noImcomingLimit">true if the connection is from on storage target to another; otherwise false</param>
        /// <param name="relayMode">the option that "peer" can do relay or not</param>
        /// <param name="types"></param>
        /// <returns></returns>
        internal P2PConnectionResult OpenConnection(string targetPeer, bool noImcomingLimit, RelayMode relayMode, params P2PMessageType[] types)
        {
            if (!IsRegistered)
            {
                // Returned before any RemotePeer is created.
                return P2PConnectionResult.NotRegisteredYet;
            }
            return OpenConnectionHelper(targetPeer, noImcomingLimit, relayMode, types);
        }

        /// <summary>
        /// Close connection to another peer
        /// </summary>
        /// <param name="targetPeer"></param>
        /// <param name="bForcedClose"></param>
        internal void CloseConnection(string targetPeer, bool bForcedClose)
        {
            if (!IsRegistered)
            {
                // Returns without closing anything while IsRegistered is false.
                return;
            }
            CloseConnectionHelper(targetPeer, bForcedClose);
        }

        #region Helper Functions

        private RegisterResult RegisterHelper(bool isRestore)
        {
            // retval starts as Pending. If RegisterP2PProxy throws, the caller sees a non-Success
            // result and the failure counter is not incremented.
            RegisterResult retval = RegisterResult.Pending;
            try
            {
                retval = RegisterP2PProxy(isRestore);
                if (retval != RegisterResult.Success)
                {
                    ConsectiveRegisterFailedCount++;
                    // The counter resets only on Success, so the 61st consecutive failure and
                    // every one after it each log Fatal and raise NeedToRestart.
                    if (ConsectiveRegisterFailedCount > 60)
                    {
                        LANVADEXLogger.Fatal(LogKey.P2PServices, "Register call to P2PTransportProxy failed for 60 consective times ",new Exception("Register Error"));
                        RestartServiceOrApp();
                    }                    

                    //Remove the warning for ConnectionFailed because too many warnings if Internet out for a while
                    if (retval != RegisterResult.ConnectionFailed )
                        LANVADEXLogger.Warn(LogKey.P2PServices, "Register call to P2PTransportProxy failed reason: "+retval.ToString(), new Exception("Register Error"));
                    else
                        LANVADEXLogger.Debug(LogKey.P2PServices, "Register call to P2PTransportProxy failed reason: " + retval.ToString());
                }
                else
                {
                    LANVADEXLogger.Debug(LogKey.P2PServices, "RegisterHelper: Register succeed!");
                    ConsectiveRegisterFailedCount = 0;
                }
            }
            catch(Exception ex)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "Cannot Register, native exception caught.", ex);
                ExceptionInNative();
            }
            return retval;
        }

       private static unsafe int CallbackHook(CallbackType cbType,  StringBuilder stringArg, ref int intArg, byte* byteArrayArg)
       {
            // Static dispatcher for transport notifications; it acts on _instance and always
            // returns 1. It writes back through intArg only for CanIDoRelay, where the caller
            // receives 0.
            switch (cbType)
            {
                case CallbackType.ReceiveMessage:
                    // For this callback, intArg is the message length in bytes.
                    ReceiveMessage(stringArg,byteArrayArg,intArg);
                    break;
                case CallbackType.LogMessageCB:
                    // For this callback, intArg carries the log level, cast to LogType.
                    ExceptionMessage(stringArg,(LogType)intArg);
                    break;
                case CallbackType.FirewallType:
                    _instance.UdpFirewallType = stringArg.ToString();
                _instance.FirewallType = intArg;
                    break;
                case CallbackType.ConnectionType:
                    // Only the exact string P2P counts as a direct connection; any other value
                    // counts as a relay.
                    if (stringArg.ToString() == "P2P")
                    {
                    P2PTransportProxyStatsAggregator.Instance.UpdateP2PCount();
                    }
                    else
                    {
                    P2PTransportProxyStatsAggregator.Instance.UpdateRelayCount();
                    }
                    break;
                case CallbackType.SipStatus:
                LANVADEXLogger.Debug(LogKey.P2PServices, "sipstatus: " + intArg);
                // Any positive status marks the proxy registered. Zero or a negative value
                // unregisters it, which the next heartbeat turns into a re-register unless the
                // proxy is paused.
                _instance.IsRegistered = (intArg > 0);
                    break;
                case CallbackType.RestartService:
                LANVADEXLogger.Error(LogKey.P2PServices, stringArg.ToString(), new Exception("Unrecoverable error in P2PProxy."));
                _instance.RestartServiceOrApp();
                    break;
                case CallbackType.GetRelayPeerName:
                LANVADEXLogger.Debug(LogKey.P2PServices,"asking for relay peer");
                    break;
                case CallbackType.CanIDoRelay:
                LANVADEXLogger.Debug(LogKey.P2PServices,"can I relay for otherNode");
                    intArg = 0;
                    break;
                case CallbackType.GetBWTestingPeer:
                    {
                        int pos;
                        // Writes the GUID of the next best storage target as ASCII, followed by a
                        // terminating 0. The default Guid string has 36 characters, so the buffer
                        // needs 37 bytes. With no target, only the 0 is written, at position 0.
                        Nullable<System.Guid> peer = SOLROTIA.ControlServer.StorageTargetManager2.Instance.GetNextBestStorageTarget();
                        if (peer != null)
                        {
                            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(peer.ToString());
                            for (pos = 0; pos < bytes.Length; pos++)
                                byteArrayArg[pos] = bytes[pos];
                        }
                        else
                            pos = 0;

                        byteArrayArg[pos] = 0;
                    }
                    break;
                default:
                LANVADEXLogger.Error(LogKey.P2PServices, "Unknown callback from p2pproxy", new Exception("Unknown callback type"));
                    break;
            }
            return 1;
       }

       private static unsafe int ReceiveMessage(StringBuilder senderName, byte* message, int messageLength)
        {
            try
            {
                // The stream reads straight from the native buffer and is disposed when
                // InvokeRecvEvent returns, so handlers must finish reading before they return.
                using (UnmanagedMemoryStream p2pMess = new UnmanagedMemoryStream(message, messageLength))
                {
                    // The message type is the byte at offset 128. Position is reset to 0
                    // afterwards, so handlers receive the whole message, header included.
                    p2pMess.Seek(128, SeekOrigin.Begin);
                    P2PMessageType messType = (P2PMessageType)p2pMess.ReadByte();
                    p2pMess.Position = 0;
                    P2PTransportProxy.Instance.Events.InvokeRecvEvent(messType, p2pMess);
                }
            }
            catch(Exception ex)
            {
                // Exceptions from reading or from any handler are logged with the sender and
                // length; the method still returns 1.
                LANVADEXLogger.Error(LogKey.P2PServices, string.Format("Invalid message type. SenderName : {0}, MessageLength: {1}", senderName, messageLength)
                                                                                                    , ex,
                         true);
            }

            return 1;
        }


        private static void ExceptionMessage(StringBuilder errorMessage, LogType logLevel)
        {
            // Error and Fatal attach a new Exception, Warn and Info log the text, and any other
            // level logs at Debug.
            if(logLevel == LogType.LogError)
                LANVADEXLogger.Error(LogKey.P2PProxy, errorMessage.ToString(), new Exception("Exception in P2PTransportProxy."), true);
            else if (logLevel == LogType.LogFatal)
                LANVADEXLogger.Fatal(LogKey.P2PProxy, errorMessage.ToString(), new Exception("Exception in AFE Proxy."));
            else if (logLevel == LogType.LogWarn)
                LANVADEXLogger.Warn(LogKey.P2PProxy, errorMessage.ToString());
            else if (logLevel == LogType.LogInfo)
                LANVADEXLogger.Info(LogKey.P2PProxy, errorMessage.ToString());
            else
                LANVADEXLogger.Debug(LogKey.P2PProxy, errorMessage.ToString());
        }

        private P2PConnectionResult OpenConnectionHelper(string targetPeer, bool noImcomingLimit, RelayMode relayMode, params P2PMessageType[] types)
        {
            LANVADEXLogger.Debug(LogKey.P2PServices, @"Attempting connection to " + targetPeer);
            // OpenConnectionException is returned when the call throws, for example when
            // targetPeer is not a GUID string. That exception also counts toward
            // ExceptionInNative.
            P2PConnectionResult retval = P2PConnectionResult.OpenConnectionException;
            try
            {
                retval = OpenConnection(targetPeer.ToCharArray(), noImcomingLimit, relayMode, types, types.Length);
                LANVADEXLogger.Debug(LogKey.P2PServices, string.Format("Connection to {0} result {1}", targetPeer, retval));
                
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "Cannot open connection, native exception caught.", ex);
                ExceptionInNative();
            }
            return retval;
        }

        private void CloseConnectionHelper(string targetPeer, bool bForcedClose) 
        {
            LANVADEXLogger.Debug(LogKey.P2PServices, "Called CloseConnection() in the P2PTransportProxy for " + targetPeer);
            try
            {
                // An unknown peer is not an error here; the static CloseConnection just returns 0.
                CloseConnection(targetPeer.ToCharArray(), bForcedClose);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "Cannot close connection, native exception caught.", ex);
                ExceptionInNative();
            }
        }

        private bool SendHelper(byte[] data, int length, string targetpeer, out int sendingRate, out int droppedPackets)
        {
            sendingRate = 0;
            droppedPackets = 0;
            int result = 0;
            try
            {
                // SendMsg returns the byte count on success and a P2PSendMsgResult code otherwise.
                // Only a positive value counts as sent, so a zero-length message reports false.
                result = SendMsg(targetpeer.ToCharArray(), data, length, out sendingRate, out droppedPackets);
                if (result < 0)
                {
                    // Negative results are cast back to P2PSendMsgResult only for the log text.
                    LANVADEXLogger.Debug(LogKey.P2PServices, "SendMsg to " + targetpeer + "failed error " + (P2PSendMsgResult)result);
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "Cannot send message, native exception caught.", ex);
                ExceptionInNative();
            }
            return (result > 0);
        }

        #endregion

        /// <summary>
        /// Raises NeedToRestart synchronously on the calling thread, which may be the heartbeat, a
        /// register or close call, or the transport callback. With no subscriber it does nothing.
        /// </summary>
        private void RestartServiceOrApp()
        {
            // let P2PDLB to decide
            if (this.f != null)
            {
                f(this, new EventArgs());
            }
        }

        private void ExceptionInNative()
        {
            // The post-increment compares the old value. Calls one to six see 0 to 5 and only log;
            // the seventh sees 6 and raises NeedToRestart, as does every later one.
            if (exceptionInNativeCount++ > 5)
            {
                LANVADEXLogger.Error(LogKey.P2PServices, "More than 5 native exceptions, restarting.", new Exception("Native Exceptions"));
                RestartServiceOrApp();
            }
        }

        #region Transport functions, served by the managed transport (P2PController, RemotePeer)

        /// <summary>
        /// intArg is passed by ref so a handler can return a value through it, and byteArrayArg is
        /// a raw buffer the handler may write into.
        /// </summary>
        private unsafe delegate int CppCallBackDel(CallbackType cbType, StringBuilder stringArg, ref int intArg, byte* byteArrayArg);

        /// <summary>
        /// The types offers may carry, handed to P2PController on every register.
        /// </summary>
        private static readonly List<P2PMessageType> AcceptedTypes = new List<P2PMessageType>();

        /// <summary>
        /// The open connections, by target peer name.
        /// </summary>
        private static readonly Dictionary<string, RemotePeer> OpenPeers = new Dictionary<string, RemotePeer>();

        private RegisterResult RegisterP2PProxy(bool isRestore)
        {
            // P2PController is re-initialized, with NAT detection rerun, only when its user
            // differs from this proxy's. The accepted-types list is handed over on every call. The
            // result is the RegResult of the signalling connection after Register.
            if (P2PController.UserName != this.userName)
            {
                P2PController.Init(this.userName.ToString(), this.SRSPassword);
                P2PController.DoNatDetection();
            }
            P2PController.AcceptedMessages = AcceptedTypes;
            P2PController.Register(isRestore);
            return P2PController.srConnection.RegResult;
        }

        private static P2PConnectionResult OpenConnection(char[] targetUserName, bool noImcomingLimit, RelayMode relayMode, P2PMessageType[] typesArray, int arraySize)
        {
            string target = new string(targetUserName);
            // The target string must parse as a GUID. A failed connect closes the new peer and
            // returns its result without storing it.
            RemotePeer peer = new RemotePeer(false);
            P2PConnectionResult result = peer.ConnectToPeer(new Guid(target), noImcomingLimit, relayMode, typesArray);
            if (result != P2PConnectionResult.ConnectionSucceeded)
            {
                peer.Close();
                return result;
            }
            lock (OpenPeers)
            {
                // Stored only after success, replacing any earlier entry for the same name.
                OpenPeers[target] = peer;
            }
            return result;
        }

        private static int CloseConnection(char[] targetUserName, bool bForcedClose)
        {
            RemotePeer peer;
            // The entry is removed under the lock, but the peer is closed after the lock is
            // released, so a slow Close does not block other lookups. Returns 1 when a peer was
            // found and 0 otherwise.
            lock (OpenPeers)
            {
                if (!OpenPeers.TryGetValue(new string(targetUserName), out peer))
                    return 0;
                OpenPeers.Remove(new string(targetUserName));
            }
            peer.Close();
            return 1;
        }

        private static int SendMsg(char[] targetUserName, byte[] pData, int iLen, out int sendingRate, out int droppedPackets)
        {
            sendingRate = 0;
            droppedPackets = 0;
            RemotePeer peer;
            // The lookup holds the lock, but the send runs outside it, so sends to different peers
            // are not serialized here. An unknown name yields ValidUserNotFound.
            lock (OpenPeers)
            {
                if (!OpenPeers.TryGetValue(new string(targetUserName), out peer))
                    return (int)P2PSendMsgResult.ValidUserNotFound;
            }
            int sendTimeInMS = 0;
            P2PSendMsgResult result = peer.SendMessage(pData, iLen, ref sendTimeInMS);
            // Every send attempt, successful or failed, is counted in P2PStats.
            P2PStats.SendSucceeded(result == P2PSendMsgResult.Succeeded);
            if (result != P2PSendMsgResult.Succeeded)
                return (int)result;
            // The type byte is read at index SharedConstants.P2PMessage_ReservedBytes and recorded
            // with the length and send time. A pData shorter than that throws here, which
            // SendHelper catches.
            P2PController.RecordSendAndRecvMsgResult((P2PMessageType)pData[(int)SharedConstants.P2PMessage_ReservedBytes], true, iLen, sendTimeInMS);
            return iLen;
        }

        private static void Pause()
        {
            // Every open peer is closed and the dictionary emptied while the lock is held, then
            // P2PController is closed, so later SendMsg calls find no peer.
            lock (OpenPeers)
            {
                foreach (RemotePeer peer in OpenPeers.Values)
                    peer.Close();
                OpenPeers.Clear();
            }
            P2PController.Close();
        }

        private static bool IsConnectionInUse(char[] targetUserName)
        {
            lock (OpenPeers)
            {
                return OpenPeers.ContainsKey(new string(targetUserName));
            }
        }

        private static void SetAcceptedMessageTypes(P2PMessageType[] typesArray, int arraySize, AcceptedMessageMode mode)
        {
            // Set clears the list first and then adds, Add skips types already present, and Remove
            // deletes each listed type. Since duplicates are never added, one Remove takes a type
            // out completely.
            lock (AcceptedTypes)
            {
                if (mode == AcceptedMessageMode.SetAcceptedMessage)
                    AcceptedTypes.Clear();
                foreach (P2PMessageType type in typesArray)
                {
                    if (mode == AcceptedMessageMode.RemoveAcceptedMessage)
                        AcceptedTypes.Remove(type);
                    else if (!AcceptedTypes.Contains(type))
                        AcceptedTypes.Add(type);
                }
            }
        }

        /// <summary>
        /// The managed transport has no sending-rate control, so the ratio is only logged.
        /// </summary>
        private static void ChangeSendingRate(float ratio)
        {
            LANVADEXLogger.Debug(LogKey.P2PServices, "peer sending rate ratio " + ratio);
        }

        /// <summary>
        /// Hands over the counts P2PStats gathered since the last call and starts them afresh.
        /// </summary>
        private static bool GetP2PStatsFromCPP(ref int succConn, ref int failconn,
                    ref int succSend, ref int failSend, ref int KBytesRelayed, ref int KBytesSent,
                    ref int KByteRecved, ref int MsgSentKB, ref int MsgRecvedKB,
                    ref int TransferSentKB, ref int TransferRecvedKB, ref int RestoreSentKB,
                    ref int RestoreRecvedKB, ref int MiscSentKB, ref int MiscRecvedKB, ref int SendingBitrateKBS)
        {
            // Atomically installs a fresh P2PStatsDTO and reads the old one, so these counts are
            // handed over once and start again from zero. The method always returns true.
            P2PStatsDTO stats = Interlocked.Exchange(ref P2PStats.p2pStatsToSend, new P2PStatsDTO());
            succConn = stats.SuccessfulConn; failconn = stats.FailedConn;
            succSend = stats.SuccessfulSend; failSend = stats.FailedSend;
            KBytesRelayed = stats.bytesRelayed; KBytesSent = stats.KBytesSent; KByteRecved = stats.KBytesRecved;
            MsgSentKB = stats.MsgSentKB; MsgRecvedKB = stats.MsgRecvedKB;
            TransferSentKB = stats.TransferSentKB; TransferRecvedKB = stats.TransferRecvedKB;
            RestoreSentKB = stats.RestoreSentKB; RestoreRecvedKB = stats.RestoreRecvedKB;
            MiscSentKB = stats.MiscSentKB; MiscRecvedKB = stats.MiscRecvedKB;
            SendingBitrateKBS = stats.SendingBRKBS;
            return true;
        }

        /// <summary>
        /// The managed transport measures no bandwidth of its own, so there is no result.
        /// </summary>
        private static bool GetBandwidthInfo(out int kbUpload, out int kbDownload)
        {
            kbUpload = kbDownload = 0;
            return false;
        }

        private void DoNatTypeChecking()
        {
            // Runs after every successful register, even when RegisterP2PProxy has just run
            // detection. It stores the type both as its enum number and as its name.
            P2PController.DoNatDetection();
            this.FirewallType = (int)P2PController.MyNatType;
            this.UdpFirewallType = P2PController.MyNatType.ToString();
        }
        #endregion
        /// <summary>
        /// Machine password from which SRSPassword is derived for P2PController.Init.
        /// </summary>
        private string password;
        /// <summary>
        /// Public and writable. Whenever it differs from P2PController.UserName, the next register
        /// re-initializes P2PController.
        /// </summary>
        public Guid userName;

        /// <summary>
        /// Set by Close and cleared by Register. While true, the heartbeat neither re-registers nor
        /// uploads stats.
        /// </summary>
        private bool _bPaused = false;

        /// <summary>
        /// Restore flag of the last Register call; it is reused by heartbeat re-registers and
        /// suppresses bandwidth testing.
        /// </summary>
        private bool _bIsRestore = false;

        /// <summary>
        /// Created by the first Register and never stopped here; each heartbeat check restarts it.
        /// </summary>
        private System.Timers.Timer _HeartbeatChecker;
        private BandwidthTesting bandwidthTesting;

        /// <summary>
        /// Starts at construction time, so the first stats upload waits a full
        /// Globals.StatsUploadInterval.
        /// </summary>
        private DateTime lastStatsTime = DateTime.Now;
    }
}
