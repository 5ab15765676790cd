/*
 * Collects this process's peer-to-peer counters in one shared statistics object and uploads them
 * on a timer that fires once and is then restarted. The recording methods fold incoming byte
 * counts into whole kilobytes through AddjustValue. Leftover bytes under 1024 stay in static
 * fields across calls and across uploads. Init must run first, because nothing is uploaded until
 * the timer exists. Each upload computes the send rate from the accumulated send time, sends the
 * object, restarts the timer and then replaces the object with a fresh one. SendSucceeded also
 * shrinks the UDT segment size after repeated failures.
 */
using System;
using System.Threading;
using System.Timers;
using SOLROTIA.Shared.Stats;
using SOLROTIA.Config;
using SOLROTIA.Common;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Logging;
using SOLROTIA.UDT;

namespace SOLROTIA.P2P
{
    public static class P2PStats // per process instance based
    {
        public static P2PStatsDTO p2pStatsToSend = new P2PStatsDTO();
        private static System.Timers.Timer StatUploadTimer = null;
        /// <summary>
        /// Counts send failures in a row; any success sets it back to zero.
        /// </summary>
        private static int consectiveSendFails = 0;
        /// <summary>
        /// Sum of the sendTimeInMS values passed to TotalMessagesSent since the last upload; it is
        /// used only to derive SendingBRKBS.
        /// </summary>
        private static int totalSendTime = 0; // in milliseconds
        /// <summary>
        /// Each Remainer field holds the bytes, 0 to 1023, that have not yet added up to a full
        /// kilobyte for its matching counter.
        /// </summary>
        private static int rawByteSentRemainer = 0;
        private static int rawByteRecvedRemainer = 0;
        private static int messageSentRemainer = 0;
        private static int messageRecvedRemainer = 0;
        private static int transferSentRemainer = 0;
        private static int transferRecvedRemainer = 0;
        private static int restoreSentRemainer = 0;
        private static int restoreRecvedRemainer = 0;
        private static int miscSentRemainer = 0;
        private static int miscRecvedRemainer = 0;

        public static void Init()
        {
            // The null check makes later Init calls do nothing, so only one timer is ever created.
            if (StatUploadTimer == null)
            {
                StatUploadTimer = new System.Timers.Timer(Globals.StatsUploadIntervalIntValue);
                StatUploadTimer.Enabled = true;
                // With AutoReset off the timer fires once; UploadStats restarts it after the
                // upload finishes, so uploads never overlap and each interval starts when the
                // previous upload ends.
                StatUploadTimer.AutoReset = false;
                StatUploadTimer.Elapsed += new ElapsedEventHandler(UploadStats);
            }
        }

        private static void UploadStats(Object sender, ElapsedEventArgs e)
        {
            LANVADEXLogger.Debug(LogKey.P2P, "P2PStats: upload p2p " + p2pStatsToSend);
            // A new proxy is built for every upload from the machine's configured storage name and
            // password, and it is disposed in the finally block.
            var statsService = new StatsProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword));
            try
            {
                // calculate send speed
                if (totalSendTime > 0)
                {
                    // Totals under 10 ms are reset without computing a rate, which avoids huge
                    // rates from tiny durations. Example: 500 KB over 2000 ms gives 500 * 1000 /
                    // 2000 = 250. The cast to long keeps KB * 1000 from overflowing an int.
                    if (totalSendTime >= 10)
                        p2pStatsToSend.SendingBRKBS = (int)((long)p2pStatsToSend.MsgSentKB * 1000 / totalSendTime);
                    totalSendTime = 0;
                }
                statsService.UploadP2PStats(p2pStatsToSend);
            }
            finally
            {
                if (statsService != null)
                {
                    statsService.Dispose();
                }
                // The timer restarts even if the upload throws, so the next upload is still
                // attempted.
                StatUploadTimer.Start();
            }
            // If the upload throws, this reset is skipped and the same object keeps accumulating
            // until a later upload succeeds.
            p2pStatsToSend = new P2PStatsDTO();
        }  

        public static void ConnectionSucceeded(bool succ)
        {
            // per process
            if(succ)
                Interlocked.Increment(ref p2pStatsToSend.SuccessfulConn);
            else
                Interlocked.Increment(ref p2pStatsToSend.FailedConn);
        }

        public static void SendSucceeded(bool succ) 
        {
            // per process
            if (succ)
            {
                consectiveSendFails = 0;
                Interlocked.Increment(ref p2pStatsToSend.SuccessfulSend);
            }
            else
            {
                consectiveSendFails++;
                // The sixth failure in a row calls ReduceMSS and the count starts again, so six
                // more failures are needed for the next cut. ReduceMSS lowers the size from 1456
                // to 800 and then to 400. Only UDTParameters objects built after the cut pick up
                // the new size.
                if (consectiveSendFails > 5)
                {
                    UDTParameters.ReduceMSS();
                    consectiveSendFails = 0;
                }

                Interlocked.Increment(ref p2pStatsToSend.FailedSend);
            }
        }

        public static void RawBytesSent(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.KBytesSent, ref rawByteSentRemainer, bytes);
        }

        public static void RawBytesRecved(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.KBytesRecved, ref rawByteRecvedRemainer, bytes);
        }

        public static void TotalMessagesSent(int bytes, int sendTimeInMS) 
        {
            // The time is added before the bytes; UploadStats pairs this total with MsgSentKB to
            // compute the rate.
            totalSendTime += sendTimeInMS;
            AddjustValue(ref p2pStatsToSend.MsgSentKB, ref messageSentRemainer, bytes);
        }

        public static void TotalMessagesRecved(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.MsgRecvedKB, ref messageRecvedRemainer, bytes);
        }

        public static void TransferMessagesSent(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.TransferSentKB, ref transferSentRemainer, bytes);
        }

        public static void TransferMessagesRecved(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.TransferRecvedKB, ref transferRecvedRemainer, bytes);
        }

        public static void RestoreMessagesSent(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.RestoreSentKB, ref restoreSentRemainer, bytes);
        }

        public static void RestoreMessagesRecved(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.RestoreRecvedKB, ref restoreRecvedRemainer, bytes);
        }

        public static void MiscMessagesSent(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.MiscSentKB, ref miscSentRemainer, bytes);
        }

        public static void MiscMessagesRecved(int bytes) 
        {
            AddjustValue(ref p2pStatsToSend.MiscRecvedKB, ref miscRecvedRemainer, bytes);
        }

        /// <summary>
        /// Adds the stored remainder to the new bytes, keeps the part under 1 KB and adds the whole
        /// kilobytes to the counter. Example: remainder 700 plus 1500 bytes gives 2200, so 152
        /// bytes are kept and 2 KB are added.
        /// </summary>
        private static void AddjustValue(ref int valueInKB, ref int remainerInBytes, int bytes) 
        {
            bytes += remainerInBytes;
            Interlocked.Exchange(ref remainerInBytes, bytes % 1024);
            Interlocked.Add(ref valueInKB, bytes / 1024);
        }
    }
}
