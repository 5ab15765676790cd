/*
 * Watches WMI for changes to USB controller devices. On each event it refreshes the drive table
 * and re-verifies the backup, restore and drop-box directories, as MasterEngine does at start.
 * MasterEngine hooks it up and later calls Stop and then Dispose.
 */
using System;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Computer;
using System.Management;
using SOLROTIA.Database;
using SOLROTIA.Config;

namespace SOLROTIA.Listener
{
    class USBDriveWatcher
    {
        private ManagementEventWatcher usbEventWatcher;

        public void HookUpUSBListener()
        {
            // __InstanceOperationEvent covers creation, deletion and modification; WithinInterval
            // makes WMI poll for them every 5 seconds.
            WqlEventQuery q = new WqlEventQuery("__InstanceOperationEvent", "TargetInstance ISA 'Win32_USBControllerDevice' ");
            q.WithinInterval = TimeSpan.FromSeconds(5);

            usbEventWatcher = new ManagementEventWatcher(q);

            usbEventWatcher.EventArrived += eventWatcher_EventArrived;

            usbEventWatcher.Start();
        }

        void eventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // Runs on the watcher's event thread for every USB change, with no lock against the
            // engine's own start-up verification.
            LocalMachine.LifeboatDriveLoop(new DriveTableUpdater(forRebuild: false));

            int MaxFragsPossible = SOLROTIA.Common.ErasureCodeCounts.MaxFragsPossible;

            DirVerification.VerifyBackupStructureAndDrives(CurrentConfig.Instance.MachineStorageName);

            DirVerification.VerifyRestoreStructure(CurrentConfig.Instance.MachineStorageName);

            DirVerification.VerifyDropBoxes(MaxFragsPossible, CurrentConfig.Instance.MachineStorageName);
        }

        internal void Stop()
        {
            // Stop listening for events
            this.usbEventWatcher.Stop();
        }

        internal void Dispose()
        {
            this.usbEventWatcher.Dispose();
        }
    }
}
