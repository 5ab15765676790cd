using SOLROTIA.Common.Computer;
using SOLROTIA.Config;

namespace SOLROTIA.Restore.ILogicalDriveWorkers
{
	/// <summary>
	/// Reports whether more than one received package file is waiting in incoming directories.
	/// </summary>
	class IncomingBackedUp : ILifeboatDriveWorker
	{
		private int Files;
		public bool BackedUp { get; private set; }   
        						
		public IncomingBackedUp()
		{
		}

		/// <summary>
		/// Files accumulates across drives, so two packages on different drives also set BackedUp.
		/// stopWalking starts true, so every path stops the walk (returns false, as
		/// LifeboatDriveLoop reads it).
		/// </summary>
		public bool DoDriveWork(LifeboatDrive ld)
		{
			string dir = ld.RestoreAppIncomingDir;
			bool stopWalking = true;
			if (SOLROTIA.IO.Directory.Exists(dir))
			{
                foreach (string path in SOLROTIA.IO.Directory.GetFiles(dir, "*.RecvPackageV2"))
                {
                    Files++;
                    if (Files > 1)
                    {
                        BackedUp = true;
                        stopWalking = true;
                        break;
                    }
                }
			}
            return !stopWalking;
		}
	}
}
