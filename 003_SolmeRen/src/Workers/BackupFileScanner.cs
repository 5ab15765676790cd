using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Backup;
using SOLROTIA.Backup.Agent;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Common.Threading;
using SOLROTIA.IncludeExclude;
using SOLROTIA.Logging;
using SolmeRen.Utils;

namespace SolmeRen.Workers
{
    /// <summary>
    /// Brings newly chosen files into the backup database at once, instead of at the service's
    /// next pass: each queued file or folder is walked, in queue order on one pool thread, and the
    /// included files under it are put in the database in batches of BatchSize, as the backup
    /// service's new-file scan does.
    /// </summary>
    public class BackupFileScanner
    {
        private const int BatchSize = 200;
        private static readonly BackupFileScanner _instance = new BackupFileScanner();
        private readonly List<string> _queue = new List<string>();
        private readonly OperationCanceller _canceller = new OperationCanceller();
        private bool _isScanning;

        public static BackupFileScanner Instance
        {
            get { return _instance; }
        }

        public event EventHandler ScanStarted;
        public event EventHandler ScanCompleted;

        public bool IsScanning
        {
            get { lock (_queue) { return _isScanning; } }
        }

        /// <summary>
        /// True while the path, or a folder above it, waits in the queue or is being scanned.
        /// </summary>
        public bool IsInQueue(string path)
        {
            lock (_queue)
            {
                return _queue.Any(queued => string.Equals(queued, path, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(queued.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
            }
        }

        public void ScanAsync(IEnumerable<string> paths)
        {
            lock (_queue)
            {
                _queue.AddRange(paths);
                if (_isScanning || _queue.Count == 0)
                    return;
                _isScanning = true;
            }
            Raise(ScanStarted);
            ThreadPoolWrapper.QueueWithCatch(ScanQueue);
        }

        private void ScanQueue()
        {
            while (true)
            {
                string path;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _isScanning = false;
                        break;
                    }
                    path = _queue[0];
                }

                try
                {
                    Scan(path);
                }
                catch (Exception ex)
                {
                    LANVADEXLogger.Error(LogKey.GenericClientApp, "Error scanning " + path, ex);
                }

                lock (_queue)
                {
                    _queue.RemoveAt(0);
                }
            }
            Raise(ScanCompleted);
        }

        private void Scan(string path)
        {
            string vsn = DriveUtil.GetDriveVSN(path.Substring(0, 2));
            var helper = new InclusionStateHelper(vsn);
            IEnumerable<string> files;
            if (System.IO.File.Exists(path))
                files = helper.IsIncluded(path) ? new[] { path } : new string[0];
            else if (System.IO.Directory.Exists(path.Length == 2 ? path + "\\" : path))
                files = new IncludedFileList(path.Length == 2 ? path + "\\" : path, helper, _canceller);
            else
                return;

            var cache = new NewCSFCache(_canceller);
            var batch = new List<string>();
            foreach (string file in files)
            {
                batch.Add(file);
                if (batch.Count == BatchSize)
                {
                    FileScanner.IncludeFiles(batch, vsn, cache, _canceller);
                    batch = new List<string>();
                }
            }
            if (batch.Count > 0)
                FileScanner.IncludeFiles(batch, vsn, cache, _canceller);
            cache.FlushCache();
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
