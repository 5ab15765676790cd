using System;
using System.Diagnostics;
using SOLROTIA.Logging;

namespace SOLROTIA.Common
{
    public static class ProcessLauncher
    {
        /// <summary>
        /// Starts the program; false when it could not be started.
        /// </summary>
        public static bool Launch(string exePath)
        {
            try
            {
                return Process.Start(exePath) != null;
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.Update, "Unable to start " + exePath, e);
                return false;
            }
        }
    }
}
