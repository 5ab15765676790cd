using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Backup.Scan;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IO;

namespace SOLROTIA.Backup.Agent
{
    /// <summary>
    /// Turns the paths the new-file scan found into protected file records.
    /// </summary>
    public static class FileScanner
    {
        /// <summary>
        /// Adds to the cache a new record for each path of the volume that is an existing file and
        /// not yet in the backup set (as a principle or unavailable record, or, while the file is
        /// empty, as the deleted record the backup leaves on a file it skips as empty).
        /// </summary>
        public static void IncludeFiles(IEnumerable<string> fullPaths, string vsn, NewCSFCache cache, OperationCanceller canceller)
        {
            List<string> files = fullPaths.Where(path => File.Exists(path)).ToList();
            if (files.Count == 0)
                return;

            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ClientSourceFile csf in ClientSourceFile.SelectByFullPaths(files, vsn, canceller, Shared.FileState.Principle, Shared.FileState.Unavailable, Shared.FileState.Deleted))
            {
                if (csf.FileState != Shared.FileState.Deleted || File.GetLength(csf.FullPath) == 0)
                    known.Add(csf.FullPath);
                ClientSourceFilePool.Free(csf);
            }

            foreach (string path in files)
            {
                if (canceller.IsCancellationPending)
                    return;
                if (known.Contains(path))
                    continue;

                FileInfo fileInfo = FileInfoPool.Get(path);
                cache.Add(ClientSourceFilePool.Get(fileInfo));
                FileInfoPool.Free(fileInfo);
            }
        }
    }
}
