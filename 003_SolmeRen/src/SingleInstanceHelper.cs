using System;
using System.Diagnostics;

namespace SolmeRen
{
    /// <summary>
    /// Tells whether another copy of the client belongs to the user of this one: one copy runs per
    /// logged-on user, and each user's programs run in that user's own session.
    /// </summary>
    static class SingleInstanceHelper
    {
        /// <summary>
        /// The name of the process with that id, or "" when it has ended.
        /// </summary>
        public static bool ExGetProcessInfoByPID(int pid, out string processName)
        {
            try
            {
                processName = Process.GetProcessById(pid).ProcessName;
                return true;
            }
            catch (ArgumentException)
            {
                processName = string.Empty;
                return false;
            }
        }

        public static bool IsCurrentUserProcess(int pid)
        {
            try
            {
                return Process.GetProcessById(pid).SessionId == Process.GetCurrentProcess().SessionId;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
