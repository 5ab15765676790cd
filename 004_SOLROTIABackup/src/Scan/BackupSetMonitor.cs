/*
 * Base for cancellable scanners that keep a pauser given at construction; each subclass supplies
 * Scan, which returns an int.
 */
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Backup.Scan
{
    public abstract class BackupSetMonitor : CancellableObject
    {
        protected readonly Pauser monitorPauser;

        public BackupSetMonitor(Pauser p,OperationCanceller opCanceller) : base(opCanceller)
        {
            monitorPauser = p;
        }

        public abstract int Scan();
    }
}
