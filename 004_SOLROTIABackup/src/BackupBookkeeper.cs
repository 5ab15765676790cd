/*
 * Tracks one source file's backup record while it is processed. It holds the record and a pooled
 * FileInfo for the record's path, and it stores the once-only processing choices: split count,
 * compression type, content hash and erasure counts. Later calls that disagree with a stored
 * choice are rejected, and the record's process state is moved when a pass ends. The FileInfo is
 * taken in the constructor and returned by Dispose or swapped by RefreshFileInfo, so each instance
 * must be disposed, and WorkingDrive must be set before ContentsFile is read.
 */
using System;
using SOLROTIA.Config;
using SOLROTIA.Logging;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common;
using SOLROTIA.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.List;
using SOLROTIA.FileSystem;
using SOLROTIA.Shared;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.Exceptions;

namespace SOLROTIA.Backup
{
	internal class BackupBookkeeper : IDisposable
	{
		bool _isDisposed;
		public ClientSourceFile CSFRecord { get; private set; }
		public LifeboatDrive WorkingDrive { get; set; }
		public string ContentsFile
		{
			get
			{
				if (WorkingDrive != null)
				{
					// The path is the drive's local processing folder for this machine, plus the
					// record's storage name and ".Contents".
					return Path.Combine(WorkingDrive.BackupLocalProcessingDir(CurrentConfig.Instance.MachineStorageName), CSFRecord.StorageName + ".Contents");
				}
				else 
				{
					throw new InvalidOperationException("Must set drive before getting working file names.");
				}
			}
		}
		public FileInfo FileInfo { get; private set; }
		public bool IsFirstFileAfterStartup { get; set; }

		public BackupBookkeeper(
			ClientSourceFile csf)
		{
			CSFRecord = csf;
			FileInfo = FileInfoPool.Get(csf.FullPath);
		}

		public void SetDiskFull(OperationCanceller oc)
		{
			// The record is written only when the state actually changes, so repeated disk-full
			// reports don't rewrite it.
			if (CSFRecord.ProcessState != ProcessState.ErrDiskFull)
			{
				CSFRecord.UpdateProcessState(ProcessState.ErrDiskFull);
			}
		}

		public void UpdateStateOnComplete(bool success)
		{
			if (success)
			{
				// Set the date.
				CSFRecord.DateAcquired = CSFRecord.DateCompressed
					= CSFRecord.DateCompressed
					= CSFRecord.DateEncrypted
					= CSFRecord.DateErasured
					= CSFRecord.DateMerged
					= CSFRecord.DateSplit
					= CSFRecord.DatePackaged
					= DateTime.Now;

				// Success moves New, ErrDiskFull and ErrorProcessing to CompleteBackup and
				// Uploaded to Completed. WaitingToBackupNotAquired is left as it is, and any other
				// state is logged as an error without being changed.
				switch (CSFRecord.ProcessState)
				{
					case ProcessState.WaitingToBackupNotAquired:
						break;
					case ProcessState.New:
					case ProcessState.ErrDiskFull:
					case ProcessState.ErrorProcessing:
						CSFRecord.UpdateProcessState(ProcessState.CompleteBackup);
						break;
					case ProcessState.Uploaded:
						CSFRecord.UpdateProcessState(ProcessState.Completed);
						break;
					default:
						LANVADEXLogger.Error(LogKey.BackupOperationsLog, string.Format("Invalid State {0}", CSFRecord.ProcessState), new InvalidOperationException("Process state error after successful backup"));
						break;
				}
				return;
			}

			// On failure only Unknown becomes ErrorProcessing; Absent keeps its state.
			switch (CSFRecord.FileState)
			{
				case FileState.Unknown:
					SetUnableToProcess();
					break;
				case FileState.Absent:
					break;
			}

		}

		private void SetUnableToProcess()
		{
			LANVADEXLogger.Info(LogKey.BackupOperationsLog, string.Format("Skipping file we cannot access {0}", CSFRecord.FullPath));

			CSFRecord.UpdateProcessState(ProcessState.ErrorProcessing);
		}

		public ChunkAndFragIDList GetExistingFrags(OperationCanceller opCanceller)
		{
			// Only a file that may already have frags out (Uploaded, ErrorProcessing, or the first
			// file after startup) is checked; for any other file, null means no frag is known to
			// exist.
			if (CSFRecord.ProcessState == ProcessState.Uploaded
				|| CSFRecord.ProcessState == ProcessState.ErrorProcessing
				|| IsFirstFileAfterStartup)
			{
				ChunkAndFragIDList list =
					SourcedFragsHelper.SelectFragsByStorageName(CSFRecord.StorageName, opCanceller);

				int chunckID, fragID;
				Guid sourceGuid = Guid.Empty;
				// Drop box entries with this storage name as prefix count as existing only when
				// they end in .Jacket or .Jacket.Sent, compared without case. Other matches are
				// deleted, and a failed delete is ignored.
				foreach (string path in OutgoingDropBoxList.GetContents(CSFRecord.StorageName + "*", opCanceller))
				{
					if (path.ToLower().EndsWith(".Jacket".ToLower()) || path.ToLower().EndsWith(".Jacket".ToLower() + ".Sent".ToLower()))
					{
						FileNameHelper.GetFragDescFromPath(path, out sourceGuid, out chunckID, out fragID);
						list.Add(chunckID, fragID);
					}
					else
					{
						LANVADEXLogger.Warn(LogKey.BackupOperationsLog, "Found a frag in outgoing that is not right " + path);
						try
						{
							File.Delete(path);
						}
						catch
						{
						}
					}
				}

				return list;
			}
			else
				return null;
		}

		public void SyncFileInfoToClientSourceFile()
		{
			CSFRecord.SizeBytes = FileInfo.Length;
			CSFRecord.LastWriteDate = FileInfo.LastWriteTime;
		}

		public void SetErasureCodeValues()
		{
			// This runs only while either count is unset (zero or below), and then both counts are
			// overwritten from the table.
			if (CSFRecord.SourceCount <= 0 || CSFRecord.ErasureCount <= 0)
			{
				int EC = -1, SC = -1;
				GetErasureCodeValues(File.GetLength(CSFRecord.FullPath), out EC, out SC);

				CSFRecord.SourceCount = SC;
				CSFRecord.ErasureCount = EC;
			}
		}

		/// <summary>
		/// The first call stores the count; later calls return true only for the same count, so the
		/// chunk layout of a file can't change between passes.
		/// </summary>
		public bool SetSplitCount(int splitCount)
		{
			// This method expects the caller to handle a false return and clean out
			// all of the old split files
			if (CSFRecord.SplitCount <= 0)
			{
				CSFRecord.SplitCount = splitCount;
			}
			else if (CSFRecord.SplitCount != splitCount)
			{
				return false;
			}

			return true;
		}

		public CompressionInstructions GetCompressionInstructions()
		{
			CompressionInstructions compIns = new CompressionInstructions();
			if (CSFRecord.CompressionType == CompressionType.Unknown)
			{
				// Only a file with no recorded type gets a fresh decision, and that decision stays
				// changeable (CanChangeType) in case compression turns out not to help.
				if (CompressJudge.ShouldCompress(FileInfo.Length, FileInfo.Extension))
				{
					compIns.CompressionType = CompressionType.Compressed;
				}
				else
				{
					compIns.CompressionType = CompressionType.Uncompressed;
				}

				compIns.CanChangeType = true;
			}
			else
			{
				compIns.CompressionType = CSFRecord.CompressionType;
				compIns.CanChangeType = false;
				LANVADEXLogger.Debug (
					LogKey.BackupOperationsLog, 
					"Compression was previously set to " + (CSFRecord.CompressionType == CompressionType.Compressed?"Compressed":"NOT Compressed"));
			}

			return compIns;
		}

		public bool SetCompressionType(CompressionInstructions compIns)
		{
			if (!compIns.CanChangeType && CSFRecord.CompressionType != compIns.CompressionType)
			{
				return false;
			}

			CSFRecord.CompressionType = compIns.CompressionType;
			return true;
		}

		internal bool SetHash(string p)
		{
			// Same rule as SetSplitCount: an empty stored hash takes p, and a different stored
			// hash returns false.
			if (string.IsNullOrEmpty(CSFRecord.ContentHash))
			{
				CSFRecord.ContentHash = p;
			}
			else if (CSFRecord.ContentHash != p)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Picks the first table row whose inclusive length range holds fileLength; if no row does,
		/// the last pass of the loop takes the last row. Example: a length above every upper limit
		/// gets the last row's counts.
		/// </summary>
		public static void GetErasureCodeValues(long fileLength, out int erasureCount, out int sourceCount)
		{
			ErasureCodeCount2[] ecs = ErasureCodeCounts.Values;
			sourceCount = ecs[0].SourceCount;
			erasureCount = ecs[0].ErasureCount;
			for (int i = 0; i < ecs.Length; i++)
			{
				
				if (fileLength >= ecs[i].FileLengthLowerLimit && fileLength <= ecs[i].FileLengthUpperLimit)
				{
					sourceCount = ecs[i].SourceCount;
					erasureCount = ecs[i].ErasureCount;
					break;
				}
				else if (i == ecs.Length - 1)
				{
					sourceCount = ecs[i].SourceCount;
					erasureCount = ecs[i].ErasureCount;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool dispose)
		{
			// The flag makes a second Dispose a no-op, so the FileInfo is never returned to the
			// pool twice.
			if (_isDisposed)
			{
				return;
			}

			if (dispose)
			{
				FileInfoPool.Free(FileInfo);
			}

			_isDisposed = true;
		}

		internal void RefreshFileInfo()
		{
			FileInfoPool.Free(FileInfo);
			// Replaces the pooled FileInfo with a fresh one for the same path, so Length and
			// LastWriteTime are read anew.
			FileInfo = FileInfoPool.Get(CSFRecord.FullPath);
		}

		internal bool IsValidPath()
		{
			try
			{
				// Reading Extension throws ArgumentException on invalid path characters, which is
				// the only failure caught here.
				var temp = FileInfo.Extension;
				return true;

			}
			catch (ArgumentException)
			{
				LANVADEXLogger.Warn(LogKey.BackupOperationsLog, "Invalid characters in path. "+ FileInfo.FullName);
			}
			return false;
		}
	}
}
