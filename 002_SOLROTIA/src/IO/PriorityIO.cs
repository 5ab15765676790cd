/*
 * Switches the calling thread into and out of Windows background processing mode through kernel32.
 * It records, per thread, whether the switch succeeded.
 */
using System;
using System.Runtime.InteropServices;
using SOLROTIA.Logging;
using Microsoft.Win32.SafeHandles;
using NLog;

namespace SOLROTIA.IO
{
    public class PriorityIO
    {
        [DllImportAttribute("Kernel32.dll", EntryPoint = "GetThreadPriority",
        CharSet = CharSet.Unicode, SetLastError = true)]
        static private extern uint GetThreadPriority(SafeFileHandle handle);

        [DllImportAttribute("Kernel32.dll", EntryPoint = "SetThreadPriority",
        CharSet = CharSet.Unicode, SetLastError = true)]
        static private extern bool SetThreadPriority(SafeFileHandle handle, uint priorityClass);

        [DllImportAttribute("Kernel32.dll", EntryPoint = "GetCurrentThread",
        CharSet = CharSet.Unicode, SetLastError = true)]
        static private extern SafeFileHandle GetCurrentThread();

        private static uint THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
        private static uint THREAD_MODE_BACKGROUND_END = 0x00020000;

        /// <summary>
        /// ThreadStatic because the mode applies to the calling thread only; each thread sees its
        /// own flag, false until SetBackground succeeds there.
        /// </summary>
        [ThreadStatic]
        private static bool inBackgroundMode;

        public static bool IsBackground()
        {
            return inBackgroundMode;
        }

        public static bool IsNormal()
        {
            // Asks Windows directly instead of reading the flag; 0 is the normal thread priority
            // level.
            return GetThreadPriority(GetCurrentThread()) == 0;
        }

        public static void SetBackground()
        {
            // The flag changes only when the call reports success, so a failed switch leaves it as
            // it was.
            if (SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN))
                inBackgroundMode = true;
        }

        public static void SetNormal()
        {
            if (SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END))
                inBackgroundMode = false;
        }
    }
}
