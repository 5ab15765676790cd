/*
 * Holds restore-wide constants, a set of drive workers, a heartbeat that reports restore progress,
 * and a pool of reusable transfer contents objects. Each worker implements ILifeboatDriveWorker,
 * whose DoDriveWork acts on one LifeboatDrive's restore folders (processing, incoming or storage)
 * and returns true when it finishes without throwing. GetUnfinishedWork and FragGetter add to
 * their lists on every call and never clear them, so one instance run over several drives gathers
 * results from all of them. The heartbeat reads counts from the restore file, chunk and peer lists
 * and from RestoreNotes, then sends them through a RestoreProxyWrapper.
 */
using System;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Config;
using static SOLROTIA.Database.Record.StoragePeers;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Restore.Notes;
using SOLROTIA.Logging;
using SOLROTIA.Restore.Workers;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.IO;
using System.Linq;

namespace SOLROTIA.Restore
{
    public sealed class Globals
    {
        public const string RestoreToFolder = "\\Lifeboat Restore\\";
        public const string DriveNameReplacement = " Drive";
        /// <summary>
        /// These are format strings whose {0} is filled by string.Format with a single argument.
        /// </summary>
        public const string BackedUpSubFolder = "{0}";
        public const string DeletedSubFolder = "All Recovered Deleted Files from the {0}";
        /// <summary>
        /// TimeSpan(hours, minutes, seconds), so this is 30 minutes.
        /// </summary>
        public static readonly TimeSpan UploadTransferStatsInterval = new TimeSpan(0, 30, 0);
        /// <summary>
        /// 1024 * 1024 * 1024 = 1,073,741,824, which still fits in an int.
        /// </summary>
        private const int GB = 1024 * 1024 * 1024;
        /// <summary>
        /// GB is cast to long before multiplying because 5 * 1,073,741,824 = 5,368,709,120 would
        /// overflow int; the result is 5 GiB.
        /// </summary>
        public const long RestoreFreeSpaceBufferBytes = 5 * (long)GB;

        public const int MaxIncomingConnections = 50;
        public const int MinIncomingConnections = 10;
        public const int ConsecutiveFailsBeforeRelay = 4;
        public const int MaxUselessPackages = 3;
    }

    /// <summary>
    /// Deletes files in a drive's processing folder: all of them when built without a storage name,
    /// or only those whose names start with that Guid.
    /// </summary>
    class ProcessingDirectoryCleaner : ILifeboatDriveWorker
    {
        readonly Guid? StorageName;
        public ProcessingDirectoryCleaner() { }
        public ProcessingDirectoryCleaner(Guid storageName) { StorageName = storageName; }
        public bool DoDriveWork(LifeboatDrive ld)
        {
            if (SOLROTIA.IO.Directory.Exists(ld.RestoreAppProcessingDir))
            {
                // The Guid? is concatenated in its default hyphenated form with "*" appended, so
                // the pattern matches files that begin with that Guid; despite its name, the
                // variable holds files.
                EnumerableFilePath directories = StorageName.HasValue ? 
                    SOLROTIA.IO.Directory.GetFiles(ld.RestoreAppProcessingDir, StorageName + "*") : 
                    SOLROTIA.IO.Directory.GetFiles(ld.RestoreAppProcessingDir);

                foreach (string s in directories)
                {
                    // An IOException such as a locked file is ignored so the loop goes on to the
                    // next file; any other exception is logged and rethrown, which stops the loop
                    // and leaves later files in place.
                    try { SOLROTIA.IO.File.Delete(s); }
                    catch (System.IO.IOException) { }
                    catch (Exception ex)
                    {
                        LANVADEXLogger.Error(LogKey.ErrorCleaningStagingDir, "Error cleaning the processing directory", ex);
                        throw ex;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Finds work left over on a drive: received package files still waiting to be unpacked, and
    /// storage folders whose contents still need rebuilding.
    /// </summary>
    class GetUnfinishedWork : ILifeboatDriveWorker
    {
        public GetUnfinishedWork()
        {
            UnpackList = new System.Collections.Generic.List<string>();
            RebuildList = new System.Collections.Generic.List<Guid>();
        }

        public System.Collections.Generic.List<string> UnpackList { get; private set; }
        public System.Collections.Generic.List<Guid> RebuildList { get; private set; }

        public bool DoDriveWork(LifeboatDrive ld)
        {
            string incDir = ld.RestoreAppIncomingDir;
            LANVADEXLogger.Debug(LogKey.restore, string.Format("Checking {0} for packages", incDir));

            if (SOLROTIA.IO.Directory.Exists(incDir))
            {
                // Only files with the .RecvPackageV2 extension are taken from the incoming folder.
                UnpackList.AddRange(SOLROTIA.IO.Directory.GetFiles(incDir, "*.RecvPackageV2"));
            }
            else
            {
                LANVADEXLogger.Debug(LogKey.restore, "No Incoming Dir");
            }

            string stordir = ld.RestoreAppStorageDir;
            if (SOLROTIA.IO.Directory.Exists(stordir))
            {
                RebuildList.AddRange(GetFileStorageNames(stordir));
            }
            return true;
        }

        /// <summary>
        /// This is a lazy iterator over subfolders: each folder's last backslash-separated name
        /// segment must parse as a Guid, otherwise new Guid throws a FormatException while AddRange
        /// enumerates it.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Guid> GetFileStorageNames(string parentdir)
        {
            EnumerableDirectoryPath dirs = SOLROTIA.IO.Directory.GetDirectories(parentdir);

            foreach (string dir in dirs)
            {
                string[] splits = dir.Split('\\');
                yield return new Guid(splits[splits.Length - 1]);
            }
        }
    }

    /// <summary>
    /// Collects the .Jacket files from the storage subfolder named by Key on each drive it is run
    /// on.
    /// </summary>
    class FragGetter : ILifeboatDriveWorker
    {
        public FragGetter(Guid key)
        {
            Frags = new System.Collections.Generic.List<string>();
            Key = key;
        }
        public System.Collections.Generic.List<string> Frags { get; private set; }
        Guid Key { get; set; }

        public bool DoDriveWork(LifeboatDrive ld)
        {
            string stordir = ld.RestoreAppStorageDir;
            // The Guid is appended directly to the storage path with no separator added between
            // them.
            if (SOLROTIA.IO.Directory.Exists(stordir + Key))
            {
                try
                {
                    // If enumeration fails because of access or I/O errors, the exception is
                    // swallowed and the call still returns true.
                    Frags.AddRange(SOLROTIA.IO.Directory.GetFiles(stordir + Key, "*.Jacket"));
                }
                catch (UnauthorizedAccessException) { }
                catch (System.IO.IOException) { }
            }
            return true;
        }
    }

    /// <summary>
    /// Removes the whole storage subfolder for one restore file, named by its StorageName, together
    /// with everything inside it.
    /// </summary>
    class FragDeleter : ILifeboatDriveWorker
    {
        SOLROTIA.FileSystem.RestoreFileInfo RestoreFileInfo { get; set; }
        public FragDeleter(SOLROTIA.FileSystem.RestoreFileInfo restoreFileInfo) { RestoreFileInfo = restoreFileInfo; }

        public bool DoDriveWork(LifeboatDrive ld)
        {
            try
            {
                string stordir = ld.RestoreAppStorageDir;
                string path = stordir + this.RestoreFileInfo.StorageName;
                if (SOLROTIA.IO.Directory.Exists(path))
                {
                    try
                    {
                        // The recursive delete removes nested files and folders; I/O or access
                        // errors raised here are ignored.
                        SOLROTIA.IO.Directory.Delete(path, true);
                    }
                    catch (System.IO.IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // The outer handlers catch the same kinds of errors when they come from reading
                // the storage path or checking whether it exists, and they log those instead of
                // ignoring them.
                LANVADEXLogger.Error(
                    LogKey.FileCriticalAccessDenied,
                    string.Format("Unable to delete frags on {0}", ld.Caption),
                    e
                );
            }
            catch (System.IO.IOException e)
            {
                LANVADEXLogger.Error(
                    LogKey.FileCriticalAccessDenied,
                    string.Format("Unable to delete frags on {0}", ld.Caption),
                    e
                );
            }
            return true;
        }
    }

    // Sends the summary as part of the heartbeat.
    public class RestoreSummarizer
    {
        public static void HeartBeat()
        {
            var restoreSummary = GetRestoreSummary();
            using (var proxy = new RestoreProxyWrapper(new Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword)))
            {
                proxy.RestoreHeartbeat3(RestoreNotes.Instance.MachineStorageName, restoreSummary, RestoreNotes.Instance.RestoreRequestID);
            }
        }

        /// <summary>
        /// Each field comes from a separate call to a list or to RestoreNotes, and EndDate is set
        /// to the local time at which the snapshot was taken.
        /// </summary>
        static SOLROTIA.ControlServer.RestoreService.RestoreSummaryData3 GetRestoreSummary()
        {
            var restoreSummary = new SOLROTIA.ControlServer.RestoreService.RestoreSummaryData3()
            {
                TotalBytes = RestoreFilesList.GetTotalBytes(),
                BytesNeeded = RestoreFilesList.GetBytesNeededForRestore(),
                BytesAlreadyExist = RestoreFilesList.GetAlreadyExistBytes(),
                BytesRecovered = RestoreFilesList.GetRebuiltBytes(),
                BytesTransferred = RestoreNotes.Instance.BytesTransferred,
                ContactedPeerCount = StoragePeersList.GetContactedCount(),
                EndDate = DateTime.Now,
                TotalFiles = RestoreFilesList.RowCount(),
                FilesAlreadyExist = RestoreFilesList.GetAlreadyExistsCount(),
                FilesNeeded = RestoreFilesList.GetFilesNeededCount(),
                FilesRecovered = RestoreFilesList.GetRebuiltCount(),
                FilesFailedRebuild = RestoreFilesList.GetErrorRebuildingCount(),
                FirstPackageReceived = RestoreNotes.Instance.FirstPackageReceived,
                FirstRequestSent = RestoreNotes.Instance.FirstRequestSent,
                RebuildComplete = RestoreNotes.Instance.RebuildComplete,
                StartDate = RestoreNotes.Instance.StartDate,
                StoragePeerCount = StoragePeersList.RowCount(),
                TransferComplete = RestoreNotes.Instance.TransferComplete,
                TransferCompletePeerCount = StoragePeersList.GetTransferCompleteCount(),
                RestoreDestinations = RestoreNotes.Instance.RestoredToLocations.ToArray(),
                ChunksNeeded = ChunkList.GetNeededCount(),
                ChunksRebuilt = ChunkList.GetRebuiltCount(),
                ChunksTransfered = ChunkList.GetTransferredCount(),
                ErrorContactingPeerCount = StoragePeersList.GetErrorContactingCount()
            };
            return restoreSummary;
        }
    }

    public sealed class RestoreTransferContentsPool
    {
        /// <summary>
        /// Shared by every caller through the static methods, so instances returned with Free can
        /// be handed out again to any later Get.
        /// </summary>
        static SOLROTIA.IO.ObjectPool<RestoreTransferContents> _pool = new SOLROTIA.IO.ObjectPool<RestoreTransferContents>(4);

        public static RestoreTransferContents Get(byte[] packageBytes, Guid packageID, Guid senderName)
        {
            // Initialize overwrites the state on the instance, whether it was recycled from the
            // pool or newly created.
            RestoreTransferContents result = Get();
            result.Initialize(packageBytes, packageID, senderName);
            return result;
        }

        public static RestoreTransferContents Get()
        {
            var result = _pool.Get();
            // A null from the pool means no instance was available, so a fresh one is created
            // instead.
            if (result == null)
            {
                result = new RestoreTransferContents();
            }
            return result;
        }

        public static void Free(RestoreTransferContents item)
        {
            // Passing null is ignored; after Free, the caller must not keep using the item,
            // because Get may hand it out again.
            if (item != null)
            {
                _pool.Free(item);
            }
        }

        public static void LogStats()
        {
            _pool.LogStats();
        }
    }
}


namespace SOLROTIA.Restore.Status {
    /// <summary>
    /// Used to keep track of who we have talked to in the process of doing a
    /// restore
    /// </summary>
    public class StorageTarget {
        public Guid Storagename;
        public bool Online = false;
        public int ConsecutiveFailures;
        public int TotalFailures;
        /// <summary>
        /// Both contact times start at the earliest date the current culture's calendar supports
        /// until something assigns them.
        /// </summary>
        public DateTime FirstContactAttempt = System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
        public DateTime LastContactAttempt = System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
    }

    /// <summary>
    /// Pairs a transfer mode with its chunk list; the fields are readonly, but the list is the
    /// caller's own object and is still mutable.
    /// </summary>
    class TransferModeAndList {
        public readonly TransferModes Mode;
        public readonly System.Collections.Generic.List<SOLROTIA.Common.ChunkData.ChunkDescription> Chunks;
        public TransferModeAndList(TransferModes mode, System.Collections.Generic.List<SOLROTIA.Common.ChunkData.ChunkDescription> chunks) {
            Mode = mode;
            Chunks = chunks;
        }
    }
}

namespace SOLROTIA.Restore.Workers {
    /// <summary>
    /// Base for a worker that takes a WorkItem and produces a result, which the constraint requires
    /// to derive from RestoreWorkResult.
    /// </summary>
    abstract class RestoreWorker<TWorkItem, TWorkResult> where TWorkResult : RestoreWorkResult {
        public abstract TWorkItem WorkItem { get; set; }
        public abstract TWorkResult DoWork();
    }
}
