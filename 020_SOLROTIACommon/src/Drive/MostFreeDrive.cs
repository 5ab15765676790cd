using System;
using System.Linq;
using SOLROTIA.Common.Computer;

namespace SOLROTIA.Common.Drive
{
    public static class MostFreeDrive
    {
        /// <summary>
        /// The caption of the drive with the most free space, or "" when there is none.
        /// </summary>
        public static string GetBest()
        {
            return GetBest(drive => true);
        }

        /// <summary>
        /// The caption of the drive with the most free space among those the filter allows, or "".
        /// </summary>
        internal static string GetBest(Func<LifeboatDrive, bool> allowed)
        {
            LifeboatDrive best = LocalMachine.LifeboatDrives.Where(allowed).OrderByDescending(drive => drive.FreeSpaceReal).FirstOrDefault();
            return best == null ? string.Empty : best.Caption;
        }
    }

    public static class RestoreDrive
    {
        /// <summary>
        /// The restore works here: the drive with the most free space above the 5 GB kept free.
        /// </summary>
        public static string GetBest()
        {
            return MostFreeDrive.GetBest(drive => drive.FreeSpaceReal > SOLROTIA.IO.Globals.BackupBufferSize);
        }
    }

    public static class StorageDrive
    {
        /// <summary>
        /// True when some drive has room to store frags for other machines.
        /// </summary>
        public static bool AllowStorage()
        {
            return LocalMachine.LifeboatDrives.Any(drive => !drive.IsInDangerZone);
        }

        public static string GetBest()
        {
            return MostFreeDrive.GetBest(drive => !drive.IsInDangerZone);
        }
    }
}
