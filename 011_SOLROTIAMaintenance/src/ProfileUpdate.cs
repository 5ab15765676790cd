/*
 * Builds this machine's profile and its storage-drive list and sends both to the control server,
 * then asks the logger for the log level to report. HardwareProfile runs three steps in a fixed
 * order: MachineProfile, DriveProfile, then CheckLogLevel. It checks the canceller between steps.
 * Both server calls sign in with credentials made from the configured storage name and password.
 * DriveProfile reports every drive in the database drive list and uses the live drive list to tell
 * online drives from offline ones.
 */
using System.Collections.Generic;
using SOLROTIA.Common;
using System;
using SOLROTIA.Common.Computer;
using System.Linq;
using SOLROTIA.Storage;
using SOLROTIA.Database;
using SOLROTIA.Config;
using SOLROTIA.Database.Record;
using SOLROTIA.Common.Drive;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Backup.List;
using System.Net.NetworkInformation;
using SOLROTIA.P2P;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Maintenance
{
    public class ProfileUpdate : CancellableObject
    {
        public ProfileUpdate(OperationCanceller oc) : base(oc) { }
        

        #region Controll Server communication do not call concurrently
        /// <summary>
        /// This overload always recalculates working sizes before the drive profile is sent.
        /// </summary>
        public void HardwareProfile()
        { HardwareProfile(true); }


        /// <summary>
        /// Informs control center of our drive/machine profile + check log level
        /// </summary>
        public void HardwareProfile(bool calcWorkingSize)
        {
            // Only MachineProfile can throw out of this block, because the other two steps catch
            // their own errors. A failure there skips the drive profile and the log-level check.
            try
            {
                //Send the machine profile 
                this.MachineProfile();
                // If cancellation is requested after the machine profile, the drive profile and
                // the log-level check are both skipped.
                if (IsCancellationPending) { return; }

                //Send the drive profile
                this.DriveProfile(calcWorkingSize);
                if (IsCancellationPending) { return; }
                this.CheckLogLevel();
            }
            catch (Exception ex)
            { LANVADEXLogger.Error(LogKey.ControlServerCommunication, "Error updating profile", ex); }
        }

        /// <summary>
        /// Updates any non-db related remote machine setting (LAD, machine profile info, etc)
        /// </summary>
        /// <returns></returns>
        private bool MachineProfile()
        {
            string storageName = CurrentConfig.Instance.MachineStorageName.ToString();
            string password = CurrentConfig.Instance.MachinePassword;

            // The machine record combines the local machine, the storage name, the row count of
            // PagedCSFList, and the TCP and UDP firewall types and upload and download bandwidth
            // from the P2P transport.
            var machineInfo = new SOLROTIA.ControlServer.ProfileService.MachineData5(new LocalMachine(), storageName, PagedCSFList.RowCount(this.Canceller),
                P2PTransportProxy.Instance.FirewallType, P2PTransportProxy.Instance.UdpFirewallType, P2PTransportProxy.Instance.UploadBW, P2PTransportProxy.Instance.DownloadBW );


            Credentials credentials = new Credentials(storageName, password);
            using (ProfileProxyWrapper proxy = new ProfileProxyWrapper(credentials))
            {
                proxy.UpdateMachine5(machineInfo);
                // HardwareProfile ignores this result, so a failed update is not reported further.
                return proxy.Success;
            }
        }

        private void CheckLogLevel()
        {
            try
            {
                // The returned value is not used here, and the empty catch below hides any failure
                // of this call.
                LANVADEXLogger.GetLogLevelToReport(CurrentConfig.Instance.MachineStorageName, CurrentConfig.Instance.MachinePassword);
            }
            catch { }
        }

        private void DriveProfile(bool calcWorkingSize)
        {
            try
            {
                // Recalculating first means the drive data sent below reflects current working
                // sizes.
                if (calcWorkingSize)
                {
                    SOLROTIA.Common.Drive.RecalcWorkingSizes.RecalcAll(this.Canceller);
                }

                //Send up driveinfo for updating
                LocalMachine.LifeboatDriveLoop(new SOLROTIA.Database.DriveTableUpdater(false), this.Canceller);

                List<LifeboatDrive> liveDrives = LocalMachine.LifeboatDrives;

                //Get drives lbstorerack tells us about
                List<Drives> lbsrDrives = new List<Drives>();
                // The database drive list decides what is reported. A live drive missing from it
                // is not sent at all.
                lbsrDrives.AddRange(DriveList.GetAll(this.Canceller));

                List<SOLROTIA.ControlServer.ProfileService.DriveData2> dd = new List<SOLROTIA.ControlServer.ProfileService.DriveData2>();
                foreach (Drives dr in lbsrDrives)
                {
                    // If building one drive's entry throws, only that drive is left out of the
                    // report and the loop goes on.
                    try
                    {
                        // Drives are matched on volume serial number. Find returns the first
                        // match, or null when the recorded drive is not among the live drives.
                        LifeboatDrive ld = liveDrives.Find(fixeddr => fixeddr.VolumeSerialNumber == dr.VSN);

                        //if its not in our list, it couldn't be verified upon startup, so it is offline
                        if (ld == null)
                        {
                            // An offline drive is sent with only its serial number, the Lifeboat
                            // type and the DirectorVerificationFailed state.
                            dd.Add(new SOLROTIA.ControlServer.ProfileService.DriveData2() { DriveType = ControlServer.ProfileService.DriveTypes.Lifeboat, DriveState = ControlServer.ProfileService.DriveStates.DirectorVerificationFailed, VolumeSerialNumber = dr.VSN });
                        }
                        else
                        {
                            dd.Add(new SOLROTIA.ControlServer.ProfileService.DriveData2(ld));
                        }

                    }
                    catch { }
                }

                using (ProfileProxyWrapper proxy = new ProfileProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                {
                    // All entries go up in one call. If the database has no drives, an empty array
                    // is sent.
                    proxy.UpdateDrive(dd.ToArray());
                }
            }
            catch (Exception exc)
            {
                // Errors are logged here instead of reaching HardwareProfile, so CheckLogLevel
                // still runs after a failed drive update.
                LANVADEXLogger.Error(LogKey.Profile, "Error updating drive profile", exc);
            }
        }
        #endregion

    }


}
