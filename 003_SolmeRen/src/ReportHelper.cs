using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Logging;

namespace SolmeRen
{
    /// <summary>
    /// Leaves a short report of a finished restore in each folder the files were restored to.
    /// </summary>
    static class ReportHelper
    {
        private const string ReportFileName = "Restore Report.txt";

        public static void GenerateReport(IEnumerable<string> restoredToLocations, DateTime restoreStarted, string sourceMachineName, string destinationMachineName)
        {
            string report = string.Format("Files of {0} were restored to {1}.{2}Restore started: {3}{2}Restore completed: {4}{2}",
                sourceMachineName, destinationMachineName, Environment.NewLine, restoreStarted, DateTime.Now);
            foreach (string location in restoredToLocations)
            {
                try
                {
                    File.WriteAllText(Path.Combine(location, ReportFileName), report);
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.Restore, "Unable to write the restore report in " + location, ex);
                }
            }
        }
    }
}
