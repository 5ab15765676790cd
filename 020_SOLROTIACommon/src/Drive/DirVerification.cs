using System;
using System.Collections.Generic;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Drive
{
    /// <summary>
    /// Creates the engine's folders on each drive, as the engine starts and as drives come.
    /// </summary>
    public static class DirVerification
    {
        /// <summary>
        /// Creates the machine's backup folders on each drive; returns the drives where that
        /// failed.
        /// </summary>
        public static List<ILifeboatDrive> VerifyBackupStructureAndDrives(Guid machine)
        {
            var failed = new List<ILifeboatDrive>();
            var dirs = new BackupDirs(machine);
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                if (!CreateAll(drive, dirs.LocalProcessing, dirs.LocalOutgoing, dirs.RemoteIncoming, dirs.RemoteStorage))
                {
                    failed.Add(drive);
                }
            }
            return failed;
        }

        public static void VerifyRestoreStructure(Guid machine)
        {
            var dirs = new RestoreDirs(machine);
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                CreateAll(drive, dirs.Working, dirs.Outgoing, dirs.Incoming);
            }
        }

        /// <summary>
        /// Creates the outgoing drop boxes 0 to maxFragsPossible-1 on each drive.
        /// </summary>
        public static void VerifyDropBoxes(int maxFragsPossible, Guid machine)
        {
            foreach (LifeboatDrive drive in LocalMachine.LifeboatDrives)
            {
                var boxes = new List<string>();
                foreach (OutgoingDropBox box in new OutgoingDropBoxList(maxFragsPossible, machine, new Threading.OperationCanceller()))
                {
                    boxes.Add(box.Path(drive.Caption + "\\").Substring(drive.Caption.Length));
                }
                CreateAll(drive, boxes.ToArray());
            }
        }

        private static bool CreateAll(LifeboatDrive drive, params string[] directoriesWithoutDrive)
        {
            try
            {
                foreach (string directory in directoriesWithoutDrive)
                {
                    IO.Directory.CreateDirectory(drive.Caption + directory.TrimEnd('\\'));
                }
                return true;
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.MasterEngine, "Unable to create the engine's folders on drive " + drive.Caption, e);
                return false;
            }
        }
    }
}
