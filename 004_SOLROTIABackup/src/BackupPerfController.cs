/*
 * Lengthens the pause between units of backup work when LazyBackup is on, by multiplying the given
 * wait by Multiplier, and otherwise returns it unchanged.
 */
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Backup
{
    public class BackupPerfController : IPerfController
    {
        public bool LazyBackup { get; set; }

        private int Multiplier = 2;

        public BackupPerfController()
        {
        }

        public BackupPerfController(bool lazyBackup)
        {
            LazyBackup = lazyBackup;
        }

        public int GetAlteredPerfWait(int currentWait)
        {
            // Example: a wait of 500 becomes 1000 while LazyBackup is true.
            if (LazyBackup)
                return currentWait * Multiplier;
            return currentWait;
        }

        public string DebugName
        {
            get { return "Backup Task"; }
        }
    }
}
