/*
 * Pairs a full path with a drive string; SubPath drops the first two characters, so D:\Data gives
 * \Data.
 */
using SOLROTIA.Common.Computer;

namespace SOLROTIA.IncludeExclude
{
    public class TargetState
    {
        public string FullPath { get; set; }
        public string DriveVSN { get; private set; }

        public string SubPath { get { return FullPath.Substring(2); } }

        public TargetState(string fullPath, string driveVSN) { FullPath = fullPath; DriveVSN = driveVSN; }
    }
}
