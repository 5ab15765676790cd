// Stand-in for the desktop client's backup selector (003, WPF, Windows only): puts a folder of this
// machine in the backup set (or takes it out) through DataFileHelper, as the selector's folder view
// does; the backup service picks the change up at its next scan.
// Start: mono BackupSet.exe include|exclude <folder>
using System;
using System.IO;
using SOLROTIA.Common.Computer;
using SOLROTIA.IncludeExclude;
using SOLROTIA.IncludeExclude.DataFile;
using SOLROTIA.Logging;

namespace SOLROTIA.Stubs.BackupSet
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "include" && args[0] != "exclude"))
            {
                Console.Error.WriteLine("usage: BackupSet.exe include|exclude <folder>");
                return 2;
            }
            string logPath = Path.Combine(Path.GetTempPath(), "solrotia-backupset");
            Directory.CreateDirectory(logPath);
            LANVADEXLogger.Initialize("BackupSet", logPath);
            // This machine's one drive is C: (the root file system).
            var target = new TargetState("C:" + Path.GetFullPath(args[1]).Replace('/', '\\'), LifeboatDrive.GetVolumeSerialNumber(@"c:\"));
            if (args[0] == "include")
                DataFileHelper.Include(target);
            else
                DataFileHelper.Exclude(target);
            Console.WriteLine(args[0] + "d " + target.FullPath);
            return 0;
        }
    }
}
