using System;
using System.Collections;
using System.Collections.Generic;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IO;

namespace SOLROTIA.Backup.Scan
{
    /// <summary>
    /// The backup set's records whose file on disk was written since the record took its
    /// contents; records still waiting for their first backup are left out, as they will read the
    /// new contents anyway. Each yielded record must be freed to ClientSourceFilePool.
    /// </summary>
    public class ModifiedFileList : CancellableObject, IEnumerable<ClientSourceFile>
    {
        public ModifiedFileList(OperationCanceller oc)
            : base(oc)
        {
        }

        public IEnumerator<ClientSourceFile> GetEnumerator()
        {
            foreach (ClientSourceFile csf in PagedCSFList.GetPotentialModified(Canceller))
            {
                if (IsCancellationPending)
                    yield break;

                bool changed = false;
                if (csf.ProcessState != ProcessState.New && File.Exists(csf.FullPath))
                {
                    FileInfo fileInfo = FileInfoPool.Get(csf.FullPath);
                    changed = HaveFileTimesChanged(csf, Canceller, fileInfo);
                    FileInfoPool.Free(fileInfo);
                }

                if (changed)
                    yield return csf;
                else
                    ClientSourceFilePool.Free(csf);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// True when the file's last write time differs from the one recorded, by a second or more
        /// (the database keeps no finer time).
        /// </summary>
        public static bool HaveFileTimesChanged(ClientSourceFile csf, OperationCanceller oc, FileInfo fileInfo)
        {
            return Math.Abs((fileInfo.LastWriteTime - csf.LastWriteDate).TotalSeconds) >= 1;
        }
    }
}
