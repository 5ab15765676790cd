using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;

namespace SOLROTIA.Common.Drive
{
    public static class RecalcWorkingSizes
    {
        /// <summary>
        /// Sets each drive's WorkingSize to the size on disk of this machine's processing and
        /// outgoing folders there.
        /// </summary>
        public static void RecalcAll(OperationCanceller canceller)
        {
            var machine = CurrentConfig.Instance.MachineStorageName;
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                long size = 0;
                foreach (string dir in new[] { drive.BackupLocalProcessingDir(machine), drive.BackupLocalOutgoingDir(machine) })
                {
                    size += IO.Directory.GetStorageSizeOnDisk(dir, drive.ClusterSize,
                        () => canceller.IsCancellationPending, () => EngineState.PerfWait(100, "RecalcWorkingSizes", canceller));
                }
                if (canceller.IsCancellationPending)
                {
                    return;
                }
                drive.WorkingSize = size;
            }
        }
    }
}
