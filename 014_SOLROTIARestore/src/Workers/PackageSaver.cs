/*
 * Writes one received package to a file in the incoming folder of the best restore drive and
 * returns that file's path. The file name is built from the message ID and the sender. The
 * resolved path must lie inside the incoming folder, or the save is refused. Cancellation is
 * checked before writing and again after the work item is freed, and exceptions are logged and
 * leave ShouldContinue false.
 */
using System;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Packaging;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Restore.Notes;

namespace SOLROTIA.Restore.Workers
{
    internal class PackageSaver : RestoreWorker<RestoreTransferContents, PackageSaverResult>
    {
        public override RestoreTransferContents WorkItem { get; set; }

        public override PackageSaverResult DoWork()
        {
            var workerResult = new PackageSaverResult() { ShouldContinue = false };
            try
            {
                string restoreDrive = RestoreDrive.GetBest();
                // Stays empty when no restore drive is found; then nothing is written and the
                // returned PackagePath is empty.
                var saveToPath = string.Empty;
                if (!string.IsNullOrEmpty(restoreDrive))
                {                    
                    string incomingFolder = restoreDrive + "\\" + FileSystem.LifeboatFileInfo.RestoreAppDirs.Incoming;
                    saveToPath = Path.Combine(incomingFolder,
                                              PackageFileNameFormatter.GetRecvPackageName(WorkItem.MessageID,
                                                                                          WorkItem.SenderName));

                    // Both sides are made full paths, so parts such as .. in the formatted name
                    // are resolved before comparing. The trailing separator makes the prefix test
                    // exact: with the folder E:\Incoming, a path under E:\Incoming2 does not pass.
                    string incomingRoot = System.IO.Path.GetFullPath(incomingFolder)
                                              .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                                          + System.IO.Path.DirectorySeparatorChar;
                    // A name that resolves outside the folder throws, which the catch below logs.
                    if (!System.IO.Path.GetFullPath(saveToPath).StartsWith(incomingRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Package name does not resolve to a file inside the incoming folder.");
                    }

                    if (!Directory.Exists(Directory.GetParent(saveToPath)))
                    {
                        Directory.CreateDirectory(Directory.GetParent(saveToPath));
                    }
 
                    if (RestoreEngine.EngineCanceller.IsCancellationPending)
                    {
                        return new PackageSaverResult() { PackagePath = string.Empty, ShouldContinue = false };
                    }

                    using (System.IO.FileStream file = File.Create(saveToPath))
                    {
                        file.Write(WorkItem.PackageBytes, 0, WorkItem.PackageBytes.Length);
                    }
                }

                // Freed once the write has finished, and also when no drive was found.
                RestoreTransferContentsPool.Free(WorkItem);

                if (RestoreEngine.EngineCanceller.IsCancellationPending)
                {
                    return new PackageSaverResult() { PackagePath = string.Empty, ShouldContinue = false };
                }

                workerResult.PackagePath = saveToPath;
                workerResult.ShouldContinue = true;
                
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.RestoreEngineError, "Error Saving Package", e);
            }

            return workerResult;
        }

    }

    /// <summary>
    /// PackagePath is empty when the work was cancelled or no restore drive was found.
    /// </summary>
    internal class PackageSaverResult : RestoreWorkResult
    {
        public String PackagePath { get; set; }
    }
}
