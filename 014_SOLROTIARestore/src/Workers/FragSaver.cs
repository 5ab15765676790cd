/*
 * Unpacks one received package into the incoming folder of the best restore drive and reports the
 * unpacked frag paths. ShouldContinue starts false and is set true only after unpacking, after the
 * unpacked bytes are added to RestoreNotes.BytesTransferred and the frag count is recorded for the
 * sender. A cancellation seen before or after unpacking returns the result early. An exception is
 * logged, and the result is returned as it stood.
 */
using System;
using SOLROTIA.Backup.Operations;
using SOLROTIA.Common.Drive;
using SOLROTIA.Database.Record;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Restore.Notes;

namespace SOLROTIA.Restore.Workers
{
    internal class FragSaver : RestoreWorker<RestoreTransferContents, PackageReceiverResult>
    {
        public override RestoreTransferContents WorkItem { get; set; }

        public override PackageReceiverResult DoWork()
        {
            var workerResult = new PackageReceiverResult() { ShouldContinue = false };
            try
            {
                if (RestoreEngine.EngineCanceller.IsCancellationPending)
                {
                    return workerResult;
                }

                string incomingFolder = Path.Combine(RestoreDrive.GetBest() + "\\", FileSystem.LifeboatFileInfo.RestoreAppDirs.Incoming);

                if (!Directory.Exists(incomingFolder))
                    Directory.CreateDirectory(incomingFolder);

                var result = SimpleUnpacker.Unpack(incomingFolder, WorkItem.PackageBytes, RestoreEngine.EngineCanceller);

                // Checked again after unpacking, so a cancelled restore neither counts these bytes
                // nor reports the frags.
                if (RestoreEngine.EngineCanceller.IsCancellationPending)
                {
                    return workerResult;
                }

                RestoreNotes.Instance.BytesTransferred += result.UnpackedBytes;

                workerResult.FragsReceived = result.UnpackedFragPaths.ToArray();
                ReceivedPackageCache.Add(WorkItem.SenderName, workerResult.FragsReceived.Length);
                

                workerResult.ShouldContinue = true;

                // The work item goes back to the pool only once its bytes have been unpacked and
                // recorded.
                RestoreTransferContentsPool.Free(WorkItem);

            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.RestoreEngineError, "Error in package receiver.", e);
            }        

            return workerResult;

        }
    }
}
