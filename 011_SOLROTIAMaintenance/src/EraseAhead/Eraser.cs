using System;
using System.Linq;
using System.Collections.Generic;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Computer;
using SOLROTIA.Storage;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.P2P;
using SOLROTIA.Common.Threading;
using SOLROTIA.Common;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;
using SOLROTIA.Config;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.IO;
using SOLROTIA.Storage.EraseAhead;
using SOLROTIA.Shared.Stats;

namespace SOLROTIA.Maintenance.EraseAhead
{
    /// <summary>
    /// Frees space on one drive by erasing data held for other machines, then records the amount
    /// for the control server and tells each affected peer.
    /// </summary>
    public class Eraser : CancellableObject
    {
        public readonly LifeboatDrive DriveToErase;
        public string DriveLetter { get; private set; }
        public Int64 NumBytesErased { get; private set; }
        /// <summary>
        /// Filled from the storage eraser after Erase runs; empty until then, so ReportToPeers
        /// sends nothing before Erase.
        /// </summary>
        private List<Guid> SourceMachinesDecayed { get; set; }

        private EraseAheadStatsDTO Stats = new EraseAheadStatsDTO();

        public Eraser(string driveLetter, OperationCanceller oc) : base(oc)
        {
            this.DriveLetter = driveLetter;
            this.SourceMachinesDecayed = new List<Guid>();
            NumBytesErased = 0;
            this.DriveToErase = new LifeboatDrive(this.DriveLetter);
        }

        /// <summary>
        /// Erase data stored for other machines on this one.
        /// </summary>
        public void Erase()
        {
            LANVADEXLogger.Debug(LogKey.EraseAheadMaintenance, string.Format("Begin Erase Ahead DriveLetter: {0}, DriveSize: {1:#,##0}, FreeSpaceReal: {2:#,##0}, FreeSpaceMod: {3:#,##0} BytesToKill: {4:#,##0}",
                this.DriveToErase.Caption,
                this.DriveToErase.Size,
                this.DriveToErase.FreeSpaceReal,
                this.DriveToErase.FreeSpaceModified,
                this.DriveToErase.BytesNeededToFreeBuffer));

            //Init Stats fields
            this.Stats.Capacity = this.DriveToErase.Size;
            // Local time, not UTC, is recorded as the erase date.
            this.Stats.ErasedDate = DateTime.Now;
            // Free space is captured before erasing so the saved stats show the state that
            // triggered the erase.
            this.Stats.ModifiedFree = this.DriveToErase.FreeSpaceModified;
            this.Stats.RealFree = this.DriveToErase.FreeSpaceReal;

            LANVADEXLogger.Info(LogKey.EraseAheadMaintenance, "Bytes needed to free buffer: " + this.DriveToErase.BytesNeededToFreeBuffer);

            StorageEraser erase;

            erase = new StorageEraser(Canceller);
            // Added to rather than assigned so the file sweep below can add its own bytes to the
            // same total.
            NumBytesErased += erase.Erase(DriveToErase, CurrentConfig.Instance.MachineStorageName);
            // Replaces the list wholesale; peers are told only about machines the storage eraser
            // reports, not about anything the sweep below removes.
            this.SourceMachinesDecayed = erase.SourceMachinesDecayed;
            
            LANVADEXLogger.Debug(LogKey.EraseAheadMaintenance, string.Format("End Erase Ahead, bytes to delete {0:#,##0}, bytes deleted {1:#,##0}, storage databases deleted: {2}",
                this.DriveToErase.BytesNeededToFreeBuffer,
                NumBytesErased,
                String.Join(",", SourceMachinesDecayed.Select(sm => sm.ToString()).ToArray())));

            //SourceMachinesDecayed now contains a list of machines that we erased data from.

            //Lets do some file system based stuff, just to make sure we didn't miss anything
            if (this.DriveToErase.BytesNeededToFreeBuffer > 0 && !base.IsCancellationPending)
            {
                // Only reached when the drive is still short of its buffer after the
                // database-driven erase and no cancel is pending.
                LANVADEXLogger.Info(LogKey.EraseAheadMaintenance, "We erased everything and are still below the buffer. Let's delete whatever else is in this storage dir to make sure we didn't miss some garbage.");

                // Every file directly in this machine's remote storage dir is deleted, whatever it
                // belongs to.
                foreach (string file in Directory.GetFiles(DriveToErase.BackupRemoteStorageDir(CurrentConfig.Instance.MachineStorageName)))
                {
                    try
                    {
                        // Size is counted before the delete; if the delete then throws, the bytes
                        // stay in the total although the file remains.
                        NumBytesErased += File.GetSizeOnDisk(file, this.DriveToErase.ClusterSize);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    { LANVADEXLogger.Error(LogKey.EraseAheadMaintenance, "Error deleting random garbage from drive", ex); }
                };

                // Subdirectories are removed recursively; their bytes are not added to
                // NumBytesErased.
                foreach (string dir in Directory.GetDirectories(DriveToErase.BackupRemoteStorageDir(CurrentConfig.Instance.MachineStorageName)))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (Exception ex)
                    { LANVADEXLogger.Error(LogKey.EraseAheadMaintenance, "Error deleting random garbage from drive", ex); }
                };
            }
        }

        /// <summary>
        /// Deposit stats locally so that upon next run
        /// they get picked up and sent up to the control server
        /// </summary>
        public void ReportToControlServer()
        {
            // Zero bytes means no stats file is written, so the control server hears nothing for
            // this run.
            if (this.NumBytesErased == 0)
                return; //If we didn't erase anything lets not bother reporting since this machine doesn't have any emerging problem

            // Set here rather than in Erase so the saved figure includes the file sweep.
            this.Stats.ByteErased = NumBytesErased;
            this.Stats.SaveStatsToDisk(DriveToErase.BackupLocalOutgoingDir(CurrentConfig.Instance.MachineStorageName));
        }

        /// <summary>
        /// Send a message to the remote machines letting them know we decayed their storage
        /// so they can do a profile and hopefully back up somewhere else to avoid data loss.
        /// </summary>
        public void ReportToPeers()
        {
            // Null is checked as well as zero because the list comes from the storage eraser.
            if (this.NumBytesErased == 0 || this.SourceMachinesDecayed == null)
                return; //If we didn't erase anything lets not bother reporting

            ErasedAheadContents eac = new ErasedAheadContents(CurrentConfig.Instance.MachineStorageName);

            foreach (Guid remoteSourceMachine in this.SourceMachinesDecayed)
            {
                // One connection per decayed machine; a peer that cannot be reached is skipped
                // silently and not retried.
                using (P2PConnection conn = new P2PConnection(remoteSourceMachine, true, RelayMode.LifeboatManagedStorageOnly, this.Canceller, P2PMessageType.ErasedAhead))
                {
                    if (conn.IsConnected)
                    {
                        conn.SendMessage(eac);
                    }
                }
            };
        }

        private static string GetStorageName(string fullPath)
        { return IO.Path.GetFileNameWithoutExtension(fullPath); }
    }
}
