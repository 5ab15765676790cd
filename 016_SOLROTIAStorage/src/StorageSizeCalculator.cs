/*
 * Measures, for each local drive, the on-disk size of the backup storage directory kept for a
 * working machine and records it on the drive. A drive is skipped if cancellation is pending
 * before its measurement starts.
 */
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using System;

namespace SOLROTIA.Storage
{
    public class StorageSizeCalculator
    {

        public static void SetStorageSizeOnDiskAllDrives(Guid workingMachine, OperationCanceller oc)
        {
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                long size = CalcStorageSizeOnDisk(drive, workingMachine, oc);
                // -1 means the drive was skipped for cancellation, so its previous StorageSize is
                // kept.
                if (size != -1) drive.StorageSize = size;
            }
        }

        public static long CalcStorageSizeOnDisk(LifeboatDrive drive, Guid workingMachine, OperationCanceller oc)
        {
            string pathOfCancellationFile = drive.BackupRemoteStorageDir(workingMachine);
            if (!oc.IsCancellationPending)
            {
                // The callbacks let Directory.GetStorageSizeOnDisk poll cancellation and wait
                // through EngineState.PerfWait; cancellation is also checked once before the call.
                return Directory.GetStorageSizeOnDisk(pathOfCancellationFile,
                    drive.ClusterSize,
                    () => { return oc.IsCancellationPending; },
                    () => EngineState.PerfWait(EngineAreaIndex.StoreResults, "calc storage size", oc)
                    );
            }
            // -1 is the sentinel that SetStorageSizeOnDiskAllDrives checks for.
            return -1;
        }

    }
}
