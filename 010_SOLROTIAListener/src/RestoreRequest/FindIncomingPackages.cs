/*
 * Collects the raw bytes of one source machine's received package files from a drive's
 * remote-incoming directory. The bytes go into FoundPackages, which keeps growing across drives
 * when the same instance is used for several. Matching files are read whole; a file that fails to
 * read is logged and skipped. Access and IO errors on the directory are logged and the drive is
 * still reported as done; any other error is logged and rethrown.
 */
using System;
using System.Collections.Generic;

using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Computer;
using SOLROTIA.Logging;
using SOLROTIA.Config;

using SOLROTIA.IO;
using SOLROTIA.Database.Record;

namespace SOLROTIA.Listener.RestoreRequest
{
    public class FindIncomingPackages : ILifeboatDriveWorker
    {
        public Guid SourceMachine { get; private set; }
        /// <summary>
        /// Public and never cleared here, so it holds everything found across all drives this
        /// instance has processed.
        /// </summary>
        public List<byte[]> FoundPackages = new List<byte[]>();
        public FindIncomingPackages(Guid sourceMachine)
        {
            SourceMachine = sourceMachine;
        }

        const int MaxPackagesInMemAllowed = 50;
        public bool DoDriveWork(LifeboatDrive ld)
        {
            string restoreDrive = RestoreDrive.GetBest();
            LifeboatDrive letter = new LifeboatDrive(restoreDrive);
            try
            {
                string incomingDir = ld.BackupRemoteIncomingDir(Config.CurrentConfig.Instance.MachineStorageName);
                string search = "*";
                //this will look for the package decorated only with the source machine
                string pattern = search + SourceMachine.ToString() + ".RecvPackageV2";

                // The pattern "*<sourceMachine>.RecvPackageV2" matches any prefix, so all packages
                // from that machine are included.
                var packages = Directory.GetFiles(incomingDir, pattern);

                foreach (string package in packages)
                {
                    // Tested before adding, so up to 51 packages are kept: at 50 one more is
                    // added, and at 51 the loop breaks; on later drives it breaks at the first
                    // file.
                    if (FoundPackages.Count > MaxPackagesInMemAllowed)
                    {
                        LANVADEXLogger.Warn(LogKey.RestoreRequestError_Get_These, "Found > 50 packages in incoming during restore request processing.");
                        break;
                    }

                    try
                    {
                        byte[] packageIfValid;
                        using (System.IO.FileStream fsRead = File.OpenRead(package))
                        {
                            packageIfValid = new byte[fsRead.Length];
                            int readThusFar = 0;

                            // A single Read may return fewer bytes than asked, so it keeps reading
                            // at the current offset until the buffer is full.
                            while(readThusFar < fsRead.Length)
                                readThusFar += fsRead.Read(packageIfValid, readThusFar, (int)fsRead.Length - readThusFar);
                        }
                        FoundPackages.Add(packageIfValid);
                    }
                    catch (Exception e)
                    {
                        LANVADEXLogger.Warn(LogKey.RestoreRequestError_Get_These, "Error getting incoming backup packages for servicing a restore.", e);
                        continue;
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                LANVADEXLogger.Error(LogKey.BackupRestoreReceive_OnPackageWrite, String.Format("Unable to copy packages on {0} for {1}", ld.Caption, SourceMachine), e);
            }
            catch (System.IO.IOException e)
            {
                LANVADEXLogger.Error(LogKey.BackupRestoreReceive_OnPackageWrite, String.Format("Unable to copy packages on {0} for {1}", ld.Caption, SourceMachine), e);
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.BackupRestoreReceive_OnPackageWrite, String.Format("Unable to copy packages on {0} for {1}", ld.Caption, SourceMachine), e);
                throw;
            }

            // Returns true even after a logged directory error, so the caller sees no difference
            // on that drive.
            return true;
        }
    }
}
