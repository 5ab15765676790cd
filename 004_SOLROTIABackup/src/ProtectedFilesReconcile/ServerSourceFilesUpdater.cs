using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.BackupService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Backup.Status;
using SOLROTIA.Database.Frags.Status;
using SOLROTIA.Database;

namespace SOLROTIA.Backup.ProtectedFilesReconcile
{
    /// <summary>
    /// Keeps the control server's copy of this machine's protected files and backup status up to
    /// date.
    /// </summary>
    public class ServerSourceFilesUpdater : CancellableObject
    {
        private const int BatchSize = 500;

        public ServerSourceFilesUpdater(OperationCanceller oc)
            : base(oc)
        {
        }

        /// <summary>
        /// Sends the packaged records (those the reconcile keeps on the server) whose state or
        /// rating changed in [from, to) in batches; false when a batch did not reach the server or
        /// on cancellation.
        /// </summary>
        public bool UploadRecentChanges(DateTime from, DateTime to)
        {
            var batch = new List<ServerSourceFile2>();
            foreach (ClientSourceFile csf in PagedCSFList.GetOnceProtectedByModifiedDateRange(from, to, Canceller))
            {
                batch.Add(new ServerSourceFile2
                {
                    StorageName = csf.StorageName,
                    SourceName = csf.FullPath,
                    DriveVSN = csf.DriveVSN,
                    SizeBytes = csf.SizeBytes,
                    ContentHash = csf.ContentHash,
                    ContentHashType = (byte)csf.ContentHashType,
                    FileStateID = (byte)csf.FileState,
                    FileStateModifiedDate = csf.FileStateModifiedDate,
                    ProcessStateID = (byte)csf.ProcessState,
                    ReliabilityRating = (short)csf.ReliabilityRating,
                    SourceCount = (short)csf.SourceCount,
                    ErasureCount = (short)csf.ErasureCount,
                    SplitCount = (short)csf.SplitCount,
                    IsCompressed = csf.CompressionType == IO.CompressionType.Compressed
                });
                ClientSourceFilePool.Free(csf);
                if (batch.Count >= BatchSize && !Send(batch))
                    return false;
            }
            return !IsCancellationPending && (batch.Count == 0 || Send(batch));
        }

        private static bool Send(List<ServerSourceFile2> batch)
        {
            using (var proxy = new BackupProxyWrapper(GetCredentials()))
            {
                proxy.UpdateSourceFiles(batch);
                batch.Clear();
                return proxy.Success;
            }
        }

        /// <summary>
        /// Sends the current backup totals and file decay figures.
        /// </summary>
        public static bool UploadLatestStatus(OperationCanceller oc)
        {
            BackupStatusData2 status = CopyProperties(BackupStatus.GetBackupStatus(oc), new BackupStatusData2());
            FileDecayStatusData decay = CopyProperties(FileDecayStatus.GetFileDecayStatus(oc), new FileDecayStatusData());
            using (var proxy = new BackupProxyWrapper(GetCredentials()))
            {
                proxy.UpdateBackupStatus(status, decay);
                return proxy.Success;
            }
        }

        /// <summary>
        /// The local figures and the service's data contracts use the same property names.
        /// </summary>
        private static T CopyProperties<T>(object from, T to)
        {
            foreach (var property in from.GetType().GetProperties())
            {
                var target = typeof(T).GetProperty(property.Name);
                if (target != null && target.CanWrite)
                    target.SetValue(to, property.GetValue(from, null), null);
            }
            return to;
        }

        private static Credentials GetCredentials()
        {
            return new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword);
        }
    }
}
