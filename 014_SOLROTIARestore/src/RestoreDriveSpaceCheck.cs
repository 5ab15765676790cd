using SOLROTIA.Common.Computer;
using SOLROTIA.Database.Restore.List;
namespace SOLROTIA.Restore
{
    public class RestoreDriveSpaceCheck
    {
        /// <summary>
        /// Positive when free space exceeds the bytes needed, negative by the shortfall otherwise.
        /// </summary>
        public static long SpaceNeeded(long totalFree)
        {
            return totalFree - RestoreFilesList.GetBytesNeededForRestore();
        }

        public static long TotalFree()
        {
            long freeSpace = 0;

            foreach (var drive in LocalMachine.LifeboatDrives)
            {
                // keep 5 gig of each drive free for metadata space needs - this is for restore, not backup

                long currentAvailable = drive.FreeSpaceReal - Globals.RestoreFreeSpaceBufferBytes;
                if (currentAvailable > 0)
                    freeSpace += currentAvailable;
            }

            return freeSpace;
        }
    }
}
