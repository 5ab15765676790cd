/*
 * Walks every not-deleted record of each drive in LocalMachine.LifeboatDrives, checks it against
 * the disk, and returns how many records it marked deleted or relocated. On NTFS drives it
 * resolves each record's stored FRN back to a current path. If a record has no FRN, it fills one
 * in from the file's path. Records whose reference no longer resolves are marked deleted, and
 * moved or renamed files that stay included get their full path rewritten. On other file systems
 * it can only test whether the stored full path still exists. Both loops pause through EngineState
 * waits at fixed intervals and return the running total early once cancellation is requested.
 */
namespace SOLROTIA.Backup.Scan
{
    using System;

    using SOLROTIA.Common.Computer;
    using SOLROTIA.Common;
    using SOLROTIA.Database.Backup.Record;
    using SOLROTIA.Database.Backup.List;
    using SOLROTIA.Common.Threading;
    using SOLROTIA.IO;
    using SOLROTIA.Logging;
    using SOLROTIA.IncludeExclude;

    public class DeletedRenamedMovedMonitor : BackupSetMonitor
    {
        public DeletedRenamedMovedMonitor(Pauser p, OperationCanceller oc)
            : base(p, oc)
        {
        }

        public override int Scan()
        {
            // counter is the result: records marked deleted plus records whose path was rewritten;
            // filling in a missing FRN is not counted.
            int counter = 0;
            foreach (LifeboatDrive currentDrive in LocalMachine.LifeboatDrives)
            {
                // count only throttles the loop and restarts for each drive; with count++ % 250
                // the NTFS wait runs before records 0, 250, 500 and so on.
                var count = 0;
                // Built once per drive from its volume serial, so relocated paths are tested
                // against that volume's include/exclude rules.
                var helper = new InclusionStateHelper(currentDrive.VolumeSerialNumber);
                if (currentDrive.FileSystem == "NTFS")
                {
                    // Fixed path on this drive, passed as the second argument of every
                    // GetPathFromFileReference lookup.
                    var drive = currentDrive.Caption + "\\lanvadex.temp";
                    foreach (var file in PagedCSFList.GetAllNotDeletedFilesByDrive(currentDrive.VolumeSerialNumber, Canceller))
                    {
                        if (count++%250 == 0)
                        {
                            EngineState.PerfWait((int)ServiceSleeps.DeleteRenameMoveMonitor, "DeletedRenamedMovedMonitor", Canceller);
                        }

                        // Cancellation returns the total so far and skips any remaining drives.
                        if (IsCancellationPending)
                        {
                            return counter;
                        }

                        monitorPauser.CheckWait();
                        // A record without an FRN gets one from the file's current location; a
                        // file ID of 0 is taken to mean the file is gone.
                        if (file.FRN == null)
                        {
                            var fileID = global::SOLROTIA.IO.File.GetFileID(string.Format("{0}{1}", currentDrive.Caption, file.SourceName));
                            
                            if (fileID != 0)
                            {
                                file.FRN = fileID;
                                // Only the FRN is saved here and counter is unchanged; the next
                                // scan takes the FRN branch for this record.
                                file.Update();
                            }
                            else
                            {
                                file.UpdateFileState(FileState.Deleted);
                                counter++;
                            }
                        }
                        else
                        {
                            try
                            {
                                // A stored FRN of 0 marks a file that could not be accessed; it is
                                // set to Skip, written only if not already Skip, and never
                                // resolved.
                                if (file.FRN.Value == 0)
                                {
                                    LANVADEXLogger.Debug(LogKey.DeletedRenamedMovedMonitor, "FRN is 0 This is a file we can't access: " + file.SourceName);
                                    if (file.ProcessState != ProcessState.Skip)
                                    {
                                        file.UpdateProcessState(ProcessState.Skip);
                                    }

                                    continue;
                                }

                                var filePath = global::SOLROTIA.IO.File.GetPathFromFileReference(file.FRN.Value, drive);
                                // An empty path means the reference no longer resolves, so the
                                // record is treated as deleted.
                                if (filePath == string.Empty)
                                {
                                    file.UpdateFileState(FileState.Deleted);
                                    counter++;
                                    continue;
                                }

                                // filePath and SourceName are both relative to the drive caption,
                                // as the concatenations show; a mismatch means a rename or move.
                                if (filePath != file.SourceName)
                                {
                                    // A file moved outside the included paths is handled like a
                                    // deletion rather than followed.
                                    if (helper.IsIncluded(currentDrive.Caption + filePath))
                                    {
                                        file.FullPath = currentDrive.Caption + filePath;
                                        file.ProcessStateModifiedDate = DateTime.Now;
                                        file.Update();
                                        counter++;
                                    }
                                    else
                                    {
                                        file.UpdateFileState(FileState.Deleted);
                                        counter++;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // While the drive is ready, a failed lookup is logged and the loop
                                // moves on; if the drive is gone, the break ends this drive's loop
                                // and Scan continues with the next drive.
                                if (currentDrive.IsReady)
                                {
                                    LANVADEXLogger.Error(LogKey.ScanMonitorError, "Error getting path from FRN (File might be open or used by another program. File: " + file.FullPath, e);
                                }
                                else
                                {
                                    //Break if our drive is no longer ready
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without FRN lookups only missing paths can be detected, so a renamed or
                    // moved file is marked deleted here.
                    foreach (var file in PagedCSFList.GetAllNotDeletedFilesByDrive(currentDrive.VolumeSerialNumber, Canceller))
                    {
                        if (IsCancellationPending)
                        {
                            return counter;
                        }

                        // Here the wait runs every 1000 records through WorkWait, and the pauser
                        // is not checked.
                        if (count++ % 1000 == 0)
                        {
                            EngineState.WorkWait((int)ServiceSleeps.DeleteRenameMoveMonitor, Canceller);
                        }

                        if (global::SOLROTIA.IO.File.Exists(file.FullPath) == false)
                        {
                            file.UpdateFileState(FileState.Deleted);
                            counter++;
                        }
                    }
                }
            }

            return counter;
        }
    }
}
