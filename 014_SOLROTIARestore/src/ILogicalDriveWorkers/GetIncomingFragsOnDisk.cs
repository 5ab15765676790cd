/*
 * Lists the ".Jacket" files in each visited drive's incoming folder into one shared list. It logs
 * at debug level which folder is checked and whether it exists, and always continues the walk.
 * Unlike the other workers here, it catches no errors while listing.
 */
using System.Collections.Generic;
using SOLROTIA.Common.Computer;
using SOLROTIA.Config;
using SOLROTIA.Logging;

namespace SOLROTIA.Restore.ILogicalDriveWorkers
{
	class GetIncomingFragsOnDisk : ILifeboatDriveWorker
	{
		public List<string> IncomingList { get; private set; }

		public GetIncomingFragsOnDisk()
		{
			IncomingList = new List<string>();
		}

		public bool DoDriveWork(LifeboatDrive ld)
		{
            string dir = ld.RestoreAppIncomingDir;
            LANVADEXLogger.Debug(LogKey.LogInfo, string.Format("Checking {0} for incoming frags", dir));
			if (SOLROTIA.IO.Directory.Exists(dir))
			{
				IncomingList.AddRange(SOLROTIA.IO.Directory.GetFiles(dir, "*.Jacket"));
			}
            else
            {
                LANVADEXLogger.Debug(LogKey.LogInfo, "No Incoming Dir");
            }
			return true;
		}
	}
}
