using SOLROTIA.Config;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup.Task
{
    public partial class BackupOrganizer
    {
        /// <summary>
        /// Backs up one file the strategist picked: skips it when it is gone or empty, takes a
        /// working drive (no room marks it disk full), fixes its erasure counts and compression,
        /// packs it through BackupFile into frags in the outgoing drop boxes and records the result
        /// on the record. A file found modified is left to SetAsModified.
        /// </summary>
        private void ProcessFile(ClientSourceFile csf, bool isFirstFile)
        {
            using (var bkp = new BackupBookkeeper(csf))
            {
                bkp.IsFirstFileAfterStartup = isFirstFile;
                if (!bkp.IsValidPath() || !backupPreprocessor.DoPreprocessing(csf, isFirstFile))
                    return;

                if (!backupPreprocessor.SetBestDrive(bkp))
                {
                    bkp.SetDiskFull(Canceller);
                    return;
                }

                try
                {
                    bkp.SetErasureCodeValues();
                    CompressionInstructions compIns = bkp.GetCompressionInstructions();
                    BackupResult result;
                    using (var fragHandler = new FragFileHandler(bkp.WorkingDrive, CurrentConfig.Instance.MachineStorageName,
                        csf.StorageName, bkp.GetExistingFrags(Canceller), csf.SourceCount, csf.ErasureCount))
                    {
                        try
                        {
                            result = BackupFile(csf, isFirstFile, bkp, null, compIns, fragHandler);
                        }
                        catch (ForcedCompressionFailedException)
                        {
                            // The stored compression can't be kept: the file starts over as a new record.
                            SetAsModified(bkp);
                            return;
                        }
                    }

                    // null: cancelled, or found modified (already recorded by BackupFile).
                    if (result == null || IsCancellationPending)
                        return;

                    // Frags made before for this record must match: a changed split or hash means
                    // the contents changed since, so it starts over as a new record.
                    if (result.Success && !(bkp.SetSplitCount(result.SplitCount) && bkp.SetHash(result.FileHash)))
                    {
                        LANVADEXLogger.Info(LogKey.BackupOperationsLog, "Contents changed since the last backup of " + csf.FullPath);
                        SetAsModified(bkp);
                        return;
                    }

                    if (result.Success && !bkp.SetCompressionType(compIns))
                        result.Success = false;
                    bkp.UpdateStateOnComplete(result.Success);
                }
                finally
                {
                    // The contents copy of a large file is kept only while its backup is unfinished.
                    if (!IsCancellationPending)
                    {
                        File.Delete(bkp.ContentsFile);
                        File.Delete(bkp.ContentsFile + ".comp");
                    }
                }
            }
        }
    }
}
