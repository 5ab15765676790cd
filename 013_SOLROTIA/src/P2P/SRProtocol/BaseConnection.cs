/*
 * Registers a client with a server over an SRProtocolHandler and blocks until the outcome is
 * known. Register stores the credentials and ConnectToServer opens the handler. OnConnectionDone
 * sends a RegisterPacket once connected. OnRegisterResponse either answers a challenge with a hash
 * of the password and challenge, or records the final result and releases the waiting caller.
 * Subclasses decide what a disconnect means.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using SOLROTIA.UDT;
using System.Security.Cryptography;
using SOLROTIA.Config;
using SOLROTIA.Logging;

namespace SOLROTIA.P2P.SRProtocol
{
    public abstract class BaseConnection : ISRProtocolResponse, IUnexpectedPacket
    {
        protected SRProtocolHandler protcolHandler;
        protected bool closed;

        public RegisterResult RegResult { get; private set; }
        protected ManualResetEvent RegisteredDoneEvent = new ManualResetEvent(false);

        protected bool isRestore;
        protected Guid userName;
        protected string password;
        protected IPEndPoint serverEP;

        public BaseConnection()
        {
            RegResult = RegisterResult.Pending;
        }

        public virtual void CloseConnection()
        {
            // Idempotent through closed; ConnectToServer clears the flag whenever a new handler is
            // opened.
            if (closed)
                return;

            closed = true;
            protcolHandler.Close();
        }

        public RegisterResult Register(IPEndPoint serverEP, Guid userName, string password, bool isRestore)
        {
            this.userName = userName; this.password = password;
            this.serverEP = serverEP; this.isRestore = isRestore;
            ConnectToServer();

            // Waits at most 30 seconds, and on timeout RegResult is still Pending. The event is
            // never reset, so once set it stays signalled for later calls on the same object.
            RegisteredDoneEvent.WaitOne(30000);

            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "BaseConnection::regiser result " + RegResult);

            return RegResult;
        }

        protected void ConnectToServer()
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection,
                "BaseConnection::ConnectToServer ");

            closed = false;
            protcolHandler = new SRProtocolHandler(this);
            protcolHandler.Connect(serverEP);
        }

        public abstract void OnDisconnect();

        public void OnConnectionDone(bool succeeded)
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "BaseConnection::OnConnectionDone " + succeeded);

            // A failed connect ends registration at once with ConnectionFailed.
            if (!succeeded)
            {
                RegResult = RegisterResult.ConnectionFailed;
                RegisteredDoneEvent.Set();
                return;
            }

            // we need to send register packet now
            RegisterPacket regPkt = new RegisterPacket(isRestore);
            regPkt.UserId = userName;
            protcolHandler.SendPacket(regPkt);
        }

        public void OnRegister(RegisterPacket pkt) { /* do nothing */ }


        public void OnRegisterResponse(RegisterResponse pkt)
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "BaseConnection::OnRegisterResponse " + pkt.Result);

            // A challenge is answered with a fresh register packet carrying the hash. The server's
            // next response comes back to this same method, so the caller keeps waiting.
            if (pkt.Result == RegisterResult.Challenging)
            {
                RegisterPacket regPkt = new RegisterPacket(isRestore);
                regPkt.UserId = userName;
                regPkt.ChallengerResponse = P2PUtils.ComputeHash(pkt.Challenge, password);
                protcolHandler.SendPacket(regPkt);
                return;
            }

            RegResult = pkt.Result;
            RegisteredDoneEvent.Set();
        }

        public void OnUnexpectedPacket()
        {

        }

    }


}
