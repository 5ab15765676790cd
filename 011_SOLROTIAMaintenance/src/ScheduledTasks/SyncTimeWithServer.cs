/*
 * Checks the system clock against a daytime-protocol time server about every 12 hours and sets the
 * clock when it is more than 30 seconds off. Run queues the work on a thread pool and records
 * LastRun at once. The queued work calls SystemTimeIncorrent, which fetches the server time
 * through GetNISTTime. If the clock is off, it calls GetNISTTime again and writes that result
 * through the Win32 SetSystemTime. GetNISTTime tries each server in turn, reads one fixed-length
 * reply over TCP, and turns its day count and time fields into a UTC DateTime.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Sockets;
using System.Net;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Config;
using System.Diagnostics;
using System.Globalization;

namespace SOLROTIA.Maintenance.ScheduledTasks
{
    public class SyncTimeWithServer : ScheduledTask
    {
        public override string Name
        {
            get
            {
                return "SyncTimeWithServer";
            }
        }
        /// <summary>
        /// Starting at the minimum date makes the first GetNextRun return a time long past, so the
        /// first run comes at once.
        /// </summary>
        private DateTime LastRun = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;

        public SyncTimeWithServer(OperationCanceller oc) : base(oc)
        { }

        #region DLL Imports
        /// <summary>
        /// The fields follow the Win32 SYSTEMTIME order. The marshalled layout depends on this
        /// order, so it must not change.
        /// </summary>
        struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        [DllImport("kernel32.dll")]
        private static extern void GetSystemTime(out SYSTEMTIME lpSystemTime);

        [DllImport("kernel32.dll")]
        private static extern bool SetSystemTime(ref SYSTEMTIME lpSystemTime);

        //See <see cref="http://www.codeproject.com/Articles/1178/How-can-programmers-make-use-of-Daytime-PROTOCOL"/>
        #endregion
        //This is used to determine if we should spawn an UpdateTime thread
        int THRESHOLD_SECS = 30;

        #region ScheduledTask
        public override DateTime GetNextRun()
        {
            // Runs are spaced 12 hours from the moment Run last queued its work, not from when
            // that work finished.
            return this.LastRun.AddHours(12);
        }

        public override bool Run()
        {
            LANVADEXLogger.Debug(LogKey.Maintenance, "Running " + this.GetType().Name);

            // The work runs in the background, so Run returns before the clock is checked. Its
            // true result says nothing about whether the sync succeeded.
            ThreadPoolWrapper.QueueWithCatch(delegate
            {
                if (SystemTimeIncorrent())
                {
                    DateTime time = GetNISTTime();

                    // The time is fetched a second time here, so the clock is set from a fresh
                    // reply and not from the one used for the check. If no server answers this
                    // time, GetNISTTime returns DateTime.UtcNow, and the clock is set to roughly
                    // its current value.
                    if (!SetSystemTime(time))
                    {
                        LANVADEXLogger.Warn(LogKey.Maintenance, "Unable to set system clock to internet time, may be to due communication failure with NIST servers.");
                    }
                }

                return;
            });

            this.LastRun = DateTime.Now;
            return true;
        }

        #endregion

        public DateTime GetNISTTime()
        {
            string results = string.Empty;
            DateTime gotTime = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;

            // Servers are tried in order, and the loop stops at the first reply that parses to a
            // date later than the minimum date.
            foreach (string serverName in GetDefaultServerAddresses())
            {
                if (IsCancellationPending)
                {
                    break;
                }
                //Returns the time from the server as a 51 character response
                results = QueryDaytimeString(serverName);

                if (results != string.Empty)
                {
                    // A reply without the expected markers makes ParseDaytimeProtocol throw. That
                    // exception is not caught in this method and ends the whole lookup.
                    gotTime = ParseDaytimeProtocol(results);
                    if (gotTime > CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
                    {
                        break;
                    }
                }
            }
            // When no server gives a usable time, the current UTC clock is returned.
            // SystemTimeIncorrent then sees a difference near zero and leaves the clock alone.
            if (gotTime == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime)
            {
                gotTime = DateTime.UtcNow; //Use local as fallback
            }
            return gotTime;
        }

        public bool SetSystemTime(DateTime newTime)
        {
            SYSTEMTIME st = new SYSTEMTIME();
            // The values are copied field by field from newTime without conversion. Callers pass
            // UTC times, which match what the Win32 call expects.
            st.wYear = (short)newTime.Year;
            st.wMonth = (short)newTime.Month;
            st.wDay = (short)newTime.Day;
            st.wDayOfWeek = (short)newTime.DayOfWeek;
            st.wHour = (short)newTime.Hour;
            st.wMinute = (short)newTime.Minute;
            st.wSecond = (short)newTime.Second;
            st.wMilliseconds = (short)newTime.Millisecond;
            return SetSystemTime(ref st);
        }

        public bool SystemTimeIncorrent()
        {
            bool bSystemTimeZoneIncorrect = false;

            DateTime internetTime = GetNISTTime();  // time downloaded

            // The check uses the absolute difference, so a clock that is ahead and one that is
            // behind are treated alike. With the 30-second threshold, 31 seconds either way counts
            // as wrong and 30 does not.
            if (Math.Abs(GetSecondsDifference(internetTime, DateTime.UtcNow)) > THRESHOLD_SECS)
            {
                bSystemTimeZoneIncorrect = true;
            }

            return bSystemTimeZoneIncorrect;
        }

        int GetSecondsDifference(DateTime datetime0, DateTime datetime1)
        {
            TimeSpan span = datetime0.Subtract(datetime1);
            int Secs;

            // The cast cuts off the fraction toward zero. For example, a gap of 30.9 seconds
            // becomes 30 and does not pass the threshold.
            Secs = (int)span.TotalSeconds;
            return Secs;
        }

        /// <summary>
        /// Some known root servers along with the IP address
        /// </summary>
        /// <returns></returns>
        private string[] GetDefaultServerAddresses()
        {
            // The app setting TimeServerHost, when present, stands for the NIST servers (e.g.
            // 127.0.0.1 for the stand-in in stubs/TimeServer); TimeServerPort for port 13.
            string host = System.Configuration.ConfigurationManager.AppSettings["TimeServerHost"];
            // A configured host replaces the whole built-in list, so only that one server is
            // queried.
            if (host != null)
                return new string[] { host };
            return new string[]
            {
                "132.163.4.101",
                "132.163.4.102",
                "132.163.4.103"
            };
        }

        /// <summary>
        /// Call the IP address of the server and get back the 51 character response 
        /// </summary>
        /// <param name="server">IP address</param>
        /// <returns></returns>
        private string QueryDaytimeString(string server)
        {
            Stopwatch stopWatch = new Stopwatch();
            Byte[] receive_byte = new Byte[256];

            string returndata;
            IPEndPoint RemoteEP;

            try
            {
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // IPAddress.Parse only accepts a numeric address, so a host name throws a
                    // FormatException. The catch below handles only SocketException, so that error
                    // is not caught here. The port defaults to 13 when TimeServerPort is not set.
                    RemoteEP = new IPEndPoint(IPAddress.Parse(server), int.Parse(System.Configuration.ConfigurationManager.AppSettings["TimeServerPort"] ?? "13"));
                    stopWatch.Reset();
                    stopWatch.Start();

                    sock.Connect(RemoteEP);

                    // One Receive call is made. A reply that arrives in pieces, or that is not
                    // exactly 51 bytes long, is treated as no answer.
                    int ret = sock.Receive(receive_byte);

                    stopWatch.Stop();

                    if (ret == 51)
                    {
                        returndata = Encoding.ASCII.GetString(receive_byte, 0, ret).Trim();
                        return returndata;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            catch (SocketException)
            {
                return string.Empty;
            }
        }

        private static DateTime ParseDaytimeProtocol(string daytimeString)
        {
            char[] delimiterChars = { ' ' };
            string[] tokens = daytimeString.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
            // Splitting on spaces must give at least nine tokens. A shorter reply throws an index
            // error here instead of the ApplicationException.
            if (tokens[7] != "UTC(NIST)" || tokens[8] != "*")
            {
                throw new ApplicationException(string.Format("Invalid RFC-867 daytime protocol string: '{0}'", daytimeString));
            }

            //Output:56319 12-04-16 04:48:21 00 0 0 867.4 UTC(NIST) *
            //Days Since November 1858
            int daysSince1858 = int.Parse(tokens[0]);
            // The first token is a day count from this date. The date token, tokens[1], is not
            // used.
            DateTime resultTime = new DateTime(1858, 11, 17);

            resultTime = resultTime.AddDays(daysSince1858);     // add number of days

            string[] timeTokens = tokens[2].Split(new Char[] { ':' });
            int hours = int.Parse(timeTokens[0]);
            int minutes = int.Parse(timeTokens[1]);
            int seconds = int.Parse(timeTokens[2]);
            double miliSecondlabel = double.Parse(tokens[6], new CultureInfo("en-US"));

            resultTime = resultTime.AddHours(hours);        //Update time in hour
            resultTime = resultTime.AddMinutes(minutes);    //Update time in Minutes
            resultTime = resultTime.AddSeconds(seconds);    //Update Seconds
            // The seventh field is subtracted as milliseconds. For example, 04:48:21 with 867.4
            // gives 04:48:20.1326 on the counted day.
            resultTime = resultTime.AddMilliseconds(-miliSecondlabel);

            return resultTime;
        }
    }
}
