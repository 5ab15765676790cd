using SOLROTIA.Common.Computer;

namespace SolmeRen.Utils
{
    public static class DriveUtil
    {
        /// <summary>
        /// The volume serial number of a drive such as "C:", under which its include and exclude
        /// lists are kept.
        /// </summary>
        public static string GetDriveVSN(string drive)
        {
            return LifeboatDrive.GetVolumeSerialNumber(drive);
        }
    }
}
