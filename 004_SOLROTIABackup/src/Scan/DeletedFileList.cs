/*
 * Yields the file records for a folder that have gone from disk. It takes every record
 * PagedCSFList lists as not deleted and keeps only those whose file no longer exists. The filter
 * is lazy, so these checks run only as the caller enumerates.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Threading;

using SOLROTIA.Database;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IO;
using File = SOLROTIA.IO.File;
using Directory = SOLROTIA.IO.Directory;
namespace SOLROTIA.Backup.Scan
{
    public class DeletedFileList : CancellableObject, IEnumerable<ClientSourceFile>
    {
        int _iteration = 0;
        string _folder;
        public DeletedFileList(OperationCanceller oc)
            : base(oc)
        {
        }
        public DeletedFileList(string folder, OperationCanceller oc)
            : this(oc)
        {
            _folder = folder;
        }
        #region IEnumerable<ClientSourceFile> Members

        public IEnumerator<ClientSourceFile> GetEnumerator()
        {
            return GetList().GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetList().GetEnumerator();
        }
        #endregion

        private bool IsFileDeleted(ClientSourceFile csf)
        {
            // _iteration is raised before the modulo test, so the 50th, 100th and later checks run
            // the activity check and the performance wait.
            if ((_iteration=_iteration + 1) % 50 == 0) // inc then see if this calculation is true
            {
                EngineState.CheckUserActivity();
                EngineState.PerfWait(853, "DeletedFileList", Canceller);
            }
            // If the path's root is itself absent, the file is not reported as deleted. Records
            // that still exist go back to ClientSourceFilePool, and only deleted ones reach the
            // caller.
            var deleted = Directory.Exists(Path.GetPathRoot(csf.FullPath)) && !File.Exists(csf.FullPath);
            if (!deleted) ClientSourceFilePool.Free(csf);
            return deleted;
        }

        IEnumerable<ClientSourceFile> GetList()
        {

            return
                PagedCSFList.GetAllNonDeletedFiles(_folder, Canceller).Where(
                    t=>IsFileDeleted(t));
                

            
        }
    }
}
