/*
 * Readies one source file for backup by picking a working drive with room for it and checking that
 * the file still exists and has data. If no drive is found, the drive layout is verified, failing
 * drives are marked unusable, and the search can wait in one-minute steps until other work frees
 * space. IsModified compares the recorded times, size and CRC32 hash to decide whether the file
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Config;
using SOLROTIA.IO;
using SOLROTIA.FileSystem;
using SOLROTIA.Shared;
using SOLROTIA.Operations.BaseOperations;
using File = SOLROTIA.IO.File;
using FileInfo = SOLROTIA.IO.FileInfo;

namespace SOLROTIA.Backup
{
	internal class BackupPreprocessor : CancellableObject
	{
		public BackupPreprocessor(OperationCanceller oc)
			: base(oc)
		{

		}

		public bool SetBestDrive(BackupBookkeeper bookkeeper)
		{
			// On a first miss, flagged drives are dropped and the search runs once more; if no
			// usable drive is left, NoUsableDrivesException is thrown instead.
			bool dummy = SetBestDrive(bookkeeper, LocalMachine.UsableDrives);
			if(!dummy)
			{
				var drivesAndStructureIssues = DirVerification.VerifyBackupStructureAndDrives(CurrentConfig.Instance.MachineStorageName);
				if(drivesAndStructureIssues != null)
				{
					foreach (var item in drivesAndStructureIssues)
					{
						LocalMachine.SetDriveUnusable(item.VolumeSerialNumber);
					}
					if ((LocalMachine.UsableDrives.Count == 0))
					{
						throw new NoUsableDrivesException();
					}
				}
				
				dummy = SetBestDrive(bookkeeper, LocalMachine.UsableDrives);
			}

			return dummy;
		}

		private bool SetBestDrive(BackupBookkeeper bookkeeper, 
				IEnumerable<LifeboatDrive> drives)
		{
			String workingDrivePath = "";
			workingDrivePath = GetBestDrive(bookkeeper.FileInfo.Length, drives);
			if (!String.IsNullOrEmpty(workingDrivePath))
			{
				bookkeeper.WorkingDrive = new LifeboatDrive(workingDrivePath);
				return true;
			}
			return false;
		}

		private string GetBestDrive(long fileSize, IEnumerable<LifeboatDrive> drives)
		{
			string workingDrivePath = BackupDrive.GetBest(fileSize);

			if (String.IsNullOrEmpty(workingDrivePath))
			{
				// Waiting only helps while some drive still holds working data that may be freed.
				// Once every working size is zero, the empty path is returned and SetBestDrive
				// reports false; cancellation also ends the wait with no drive.
				while (!IsWorkingSizeZero(drives))
				{
					if ((IsCancellationPending))
					{
						break;
					}

					workingDrivePath = BackupDrive.GetBest(fileSize);
					if (!String.IsNullOrEmpty(workingDrivePath))
					{
						return workingDrivePath;
					}

					LANVADEXLogger.Debug(LogKey.BackupOperationsLog, "Waiting for working size = 0. We are low on space.");
					EngineState.WorkWaitMinutes(1, Canceller);
				}
			}
			return workingDrivePath;
		}

		private bool IsWorkingSizeZero(IEnumerable<LifeboatDrive> drives)
		{
			foreach (LifeboatDrive drive in drives)
			{
				if (drive.WorkingSize != 0)
				{
					return false;
				}
			}

			return true;
		}

		public bool DoPreprocessing(ClientSourceFile CSF, bool IsFirstFileAfterStartup)
		{
			// Returns true only when the file exists and is non-empty, and a waiting file then
			// counts as Uploaded. A missing or empty file is marked Absent and false is returned.
			if (HandledDeletedAndZeroLength(CSF, IsFirstFileAfterStartup))
			{
				if (CSF.ProcessState == ProcessState.WaitingToBackupNotAquired)
				{
					CSF.UpdateProcessState(ProcessState.Uploaded);
				}

				return true;
			}

			return false;
		}

		private bool HandledDeletedAndZeroLength(ClientSourceFile CSF, bool IsFirstFileAfterStartup)
		{
			if (!File.Exists(CSF.FullPath))
			{
				LANVADEXLogger.Debug(LogKey.BackupOperationsLog, "File has been deleted since we scanned it.");
				CSF.UpdateFileState(FileState.Absent);
				return false;
			}

			// This also checks if the file is accessable.
			if (File.GetLength(CSF.FullPath) == 0)
			{
				LANVADEXLogger.Debug(LogKey.BackupOperationsLog, string.Format("Skipping zero length file {0}", CSF.FullPath));
				CSF.UpdateFileState(FileState.Absent);
				return false;
			}

			return true;
		}

        public bool IsModified(ClientSourceFile CSF, FileInfo fileinfo, Stream input, bool IsFirstFileAfterStartup)
		{
			if (ModifiedFileList.HaveFileTimesChanged(CSF, Canceller, fileinfo))
			{
                // Now we check the file size.
				// If they don't match then we know for sure the file is modified.
				if( (CSF.SizeBytes != fileinfo.Length) || (!HashesMatch(input, CSF.ContentHash)))
                {
                    return CSF.ProcessState != ProcessState.New && !IsFirstFileAfterStartup;
                }

				// Reset the file writedate.
                CSF.LastWriteDate = fileinfo.LastWriteTime;
                return false;
			}
			
			return false;
		}

		private bool HashesMatch(Stream input, string p)
		{
			
			// Reads the stream to its end; callers must reset Position before reusing it. The hash
			// kind is the one the backup processor stores (CRC32, see BackupOrganizer).
			return BaseHasher.HashStream(input, HashType.CRC32, () => { return IsCancellationPending; }) == p;
		}
	}
}
