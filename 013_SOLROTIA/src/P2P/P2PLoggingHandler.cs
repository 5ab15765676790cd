/*
 * Streams this process's log output to a remote TCP server on request. A P2PLoggingRequest that
 * passes its hash check either starts streaming or stops it. A start can be narrowed to one event
 * key and can apply temporary P2PLogger flags. Starting registers LogMethod with LANVADEXLogger,
 * sends the user-name GUID first, and sets a one-shot timer that calls TurnOffP2PLogging after the
 * requested minutes. All state is static, so only one stream is active at a time.
 */
using System;
using System.Timers;
using System.Text;
using System.Net;
using System.Net.Sockets;
using SOLROTIA.P2P.Message;
using SOLROTIA.Logging;

namespace SOLROTIA.P2P
{
    class P2PLoggingHandler
    {
        static TcpClient tcpClient;
        static bool TurnedOn = false;

        static int originalP2PLoggingFlags = 0;

        static string eventkeyLogged = null;

        public static void TurnOnP2PLogging(IPEndPoint serverEP, int totalTime, int p2pLoggingFlags)
        {
            if (TurnedOn)
                return;
            // TurnedOn is set before connecting, so a repeated start request returns at the guard
            // until TurnOffP2PLogging clears it.
            TurnedOn = true;
            try
            {
                tcpClient = new TcpClient();

                tcpClient.Connect(serverEP);

                LANVADEXLogger.AddP2PLogging(LogMethod);

                byte[] userName = P2PTransportProxy.Instance.userName.ToByteArray();
                tcpClient.GetStream().Write(userName, 0, userName.Length);

                // A flags value of 0 leaves the current P2PLogger flags as they are. Any other
                // value saves the old set for TurnOffP2PLogging to restore.
                if (p2pLoggingFlags != 0)
                {
                    originalP2PLoggingFlags = P2PLogger.GetFlags();
                    P2PLogger.SetFlags(p2pLoggingFlags);
                }

                // Converts minutes to milliseconds; for example, TotalTime 5 gives 300000 ms.
                // AutoReset false makes the timer fire only once.
                System.Timers.Timer timer = new System.Timers.Timer(totalTime * 60 * 1000);
                timer.AutoReset = false;
                timer.Enabled = true;
                timer.Elapsed += TurnOffCallback;
            }
            catch (Exception )
            {
                if (tcpClient != null)
                    tcpClient.Close();

                tcpClient = null;
            }
        }

        public static void TurnOffP2PLogging()
        {
            if (!TurnedOn)
                return;

            TurnedOn = false;

            try
            {
                try
                {
                    LANVADEXLogger.StopP2PLogging();
                }
                catch
                {
                }
            }
            finally
            {
                // restore P2PLogger flags
                eventkeyLogged = null;

                if (tcpClient != null)
                    tcpClient.Close();

                tcpClient = null;

                // Restores the flags saved at start; a stored 0 leaves the current flags
                // unchanged.
                if (originalP2PLoggingFlags != 0)
                {
                    P2PLogger.SetFlags(originalP2PLoggingFlags);
                }
                originalP2PLoggingFlags = 0;
            }
        }

        protected static void TurnOffCallback(object sender, ElapsedEventArgs e)
        {
            TurnOffP2PLogging();
        }

        public static void LogMethod(string date, string extraData, string exception, string stackTrace, string eventKey)
        {
            if (tcpClient != null)
            {
                // With no event-key filter every entry is sent; otherwise only entries whose
                // eventKey string equals the filter are sent.
                if (eventkeyLogged == null || eventkeyLogged == eventKey)
                {
                    try
                    {
                        // construct log
                        string logString =
                            extraData + " [" + date + "]" + Environment.NewLine;

                        if (exception != "")
                        {
                            logString += exception + Environment.NewLine + stackTrace + Environment.NewLine;
                        }

                        // ASCII encoding turns any character outside 0–127 into '?'.
                        byte[] buffer = Encoding.ASCII.GetBytes(logString);

                        tcpClient.GetStream().Write(buffer, 0, buffer.Length);
                        tcpClient.GetStream().Flush();
                    }
                    catch (Exception )
                    {
                        // A write failure drops the connection, and later log calls skip sending
                        // because tcpClient is null.
                        tcpClient.Close();
                        tcpClient = null;
                    }
                }
            }
        }


        public static void Events_RecvP2PLoggingRequest(Object sender, P2PMessageRecvEventArgs args)
        {
            SOLROTIA.P2P.Message.Contents.P2PLoggingRequestContent content = (SOLROTIA.P2P.Message.Contents.P2PLoggingRequestContent)args.MessageContents;

            // check integrity
            byte[] hash = SOLROTIA.P2P.P2PUtils.ComputeHash(
                content.Salt,
                P2PTransportProxy.Instance.SRSPassword);

            // The request is ignored unless the hash recomputed from its salt and the SRS password
            // equals the hash it carries.
            if (!SOLROTIA.P2P.P2PUtils.SafeEquals(hash, content.Hash))
                return;

            if(content.TurnOn)
            {
                // An EventKey of 0 means no filter. A nonzero value is turned into the LogKey's
                // string form, which LogMethod compares against.
                if (content.EventKey != 0)
                {
                    eventkeyLogged = SOLROTIA.Logging.StringEnum.GetStringValue((SOLROTIA.Logging.LogKey)content.EventKey);
                }
                
                TurnOnP2PLogging(content.ServerAddress, content.TotalTime, content.P2PLoggingFlags);
            }
            else
            {
                TurnOffP2PLogging();
            }
            
            LANVADEXLogger.Info(LogKey.ArchiveateP2P, "receive request to send log to " + content.ServerAddress + " flags " + content.P2PLoggingFlags);
        }
    }
}
