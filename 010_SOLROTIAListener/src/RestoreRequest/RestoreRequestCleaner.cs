/*
 * Deletes leftover files from the restore working and outgoing directories on every drive. Either
 * only files whose names start with a given machine's Guid are removed, or all files when no Guid
 * is given, since the empty prefix makes the pattern "*". A file that fails to delete is logged
 * and skipped, and the sweep goes on.
 */
using System;

using SOLROTIA.Common.Computer;
using SOLROTIA.Config;
using SOLROTIA.Database;
using SOLROTIA.Logging;

using SOLROTIA.IO;

namespace SOLROTIA.Listener.RestoreRequest
{
    public class RestoreRequestCleaner
    {
        public static void Clean(Guid targetMachine)
        {
            // Example: a Guid gives the pattern "<guid>*", which matches only files whose names
            // start with that machine's Guid.
            Clean(targetMachine.ToString());
        }
        public static void Clean()
        {
            // The empty prefix gives the pattern "*", which removes every file in both
            // directories.
            Clean("");
        }

        static void Clean(string search)
        {
            foreach (LifeboatDrive ld in LocalMachine.LifeboatDrives)
            {
                var failedJobs = Directory.GetFiles(ld.RestoreWorkingDir(Config.CurrentConfig.Instance.MachineStorageName), search + "*");
                foreach (string failedJob in failedJobs)
                {
                    try
                    {
                        File.Delete(failedJob);
                    }
                    catch (Exception)
                    {
                        LANVADEXLogger.Warn(LogKey.RestoreRequestProcessor_DeleteFailedRestoreJob, "Error cleaning restore dir.");
                    }
                }

                //Guid* to deal with concurrent restores
                failedJobs = Directory.GetFiles(ld.RestoreOutgoingDir(Config.CurrentConfig.Instance.MachineStorageName), search + "*");

                // Outgoing files are also matched by the Guid prefix, so cleaning one machine
                // leaves other machines' concurrent restores untouched.
                foreach (string failedJob in failedJobs)
                {
                    try
                    {
                        File.Delete(failedJob);
                    }
                    catch (Exception)
                    {
                        LANVADEXLogger.Warn(LogKey.RestoreRequestProcessor_DeleteFailedRestoreJob, "Error cleaning restore dir.");
                    }
                }

            }
        }
    }
}
