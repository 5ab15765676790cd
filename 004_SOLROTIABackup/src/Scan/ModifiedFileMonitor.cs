using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Shared;
using SOLROTIA.IO;
using SOLROTIA.Database.Backup;
using SOLROTIA.Database;

namespace SOLROTIA.Backup.Scan
{
    /// <summary>
    /// This monitor marks modified client source files and inserts them into the client source table.
    /// </summary>
    public class ModifiedFileMonitor : BackupSetMonitor
    {
        public ModifiedFileMonitor(Pauser p, OperationCanceller oc)
            : base(p, oc)
        {
        }

        public override int Scan()
        {
            // Processing stops at cancellation, and the files handled so far are returned.
            int c = 0;          // number of files processes
            // for each modified file, update its state and insert it
            foreach (ClientSourceFile file in new ModifiedFileList(Canceller))
            {
                if (IsCancellationPending)
                    break;

                monitorPauser.CheckWait();

                file.UpdateFileState(FileState.AvlModified);
                // insert the file into the client source table
                AddNewFile(file.FullPath);

                // c is incremented before the test, so PerfWait runs after every 15th file, first
                // after file 15, then 30.
                if (++c % 15 == 0)
                    EngineState.PerfWait(3113, "ModifiedFileMonitor", Canceller);

                EngineState.CheckUserActivity();

                Database.ClientSourceFilePool.Free(file);
            }

            return c;
        }

        /// <summary>
        /// Builds a fresh record from the path and inserts it. Both pooled objects are freed after
        /// the insert, in the reverse order they were taken.
        /// </summary>
        private void AddNewFile(string fullPath)
        {
            FileInfo fileInfo = FileInfoPool.Get(fullPath);

            ClientSourceFile insertedFile = ClientSourceFilePool.Get(fileInfo);

            // we insert in the middle because the file is referenced in FileInfoPool and ClientSourceFilePool
            insertedFile.Insert();

            ClientSourceFilePool.Free(insertedFile);

            FileInfoPool.Free(fileInfo);
        }
    }
}
