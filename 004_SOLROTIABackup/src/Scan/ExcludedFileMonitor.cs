/*
 * Marks every record yielded by ExcludedFileList as excluded through bulk state updates and
 * returns how many records it saw.
 */
namespace SOLROTIA.Backup.Scan
{
    using System.Collections.Generic;
    using SOLROTIA.Database;
    using SOLROTIA.Database.Backup.Record;
    using SOLROTIA.Common.Threading;
    using SOLROTIA.Shared;

    internal class ExcludedFileMonitor : BackupSetMonitor
    {
        #region Constructors

        public ExcludedFileMonitor(Pauser p, OperationCanceller oc)
            : base(p, oc)
        {
        }
        #endregion

        #region IBackupSetMonitor Members

        //This method scans for newly excluded files in the backup sets
        //and marks them as excluded in batches.
        public override int Scan()
        {
            var idsToUpdate = new List<int>();
            int count = 0;
            foreach (ClientSourceFile file in new ExcludedFileList(true, Canceller))
            {
                //if the monitor is cancelled, break from the loop
                if (IsCancellationPending)
                {
                    // The break still reaches the final flush, so IDs collected before
                    // cancellation are written.
                    break;
                }

                monitorPauser.CheckWait();
                idsToUpdate.Add(file.Id);
                count++;

                // The check is strictly greater than 200, so each full batch holds 201 IDs.
                if (idsToUpdate.Count > 200)
                {
                    ClientSourceFile.BulkUpdateFileState(idsToUpdate, (int)FileState.Excluded, Canceller);
                    idsToUpdate.Clear();
                }

                // The record goes back to the pool once its Id is copied; only the int remains in
                // the list.
                ClientSourceFilePool.Free(file);
            }

            // Writes the remainder; count already includes records flushed in earlier batches.
            if (idsToUpdate.Count > 0)
            {
                ClientSourceFile.BulkUpdateFileState(idsToUpdate, (int)FileState.Excluded, Canceller);
            }

            return count;
        }
        #endregion
    }
}
