/*
 * Unpacks one received package file into the incoming directory on the drive chosen by
 * RestoreDrive.GetBest, or deletes it once the transfer is marked complete. The unpacked frag
 * paths go into the result. The byte total is added to RestoreNotes, and the frag count is
 * recorded in ReceivedPackageCache under the peer name.
 */
using System;
using SOLROTIA.Backup.Operations;
using SOLROTIA.Common.Drive;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Restore.Notes;
using Directory = SOLROTIA.IO.Directory;
namespace SOLROTIA.Restore.Workers
{
    internal class PackageReceiver : RestoreWorker<string, PackageReceiverResult>
    {
        public override string WorkItem { get; set; }
        public override PackageReceiverResult DoWork()
        {
            var result = new PackageReceiverResult { ShouldContinue = false };
            try
            {
                // A package that arrives after transfer completion is discarded, and
                // ShouldContinue stays false.
                if (RestoreNotes.Instance.IsTransferComplete)
                {
                    File.Delete(WorkItem);
                }
                else
                {
                    //The startup drive may not have enough space. We get the best quota excluded path
                    var unpackBase = Path.Combine(RestoreDrive.GetBest() + "\\",
                                                  FileSystem.LifeboatFileInfo.RestoreAppDirs.Incoming);


                    if (!Directory.Exists(unpackBase))
                        Directory.CreateDirectory(unpackBase);

                    

                    var dpk = SimpleUnpacker.UnpackAndDelete(unpackBase, WorkItem, RestoreEngine.EngineCanceller);
                    result.FragsReceived = dpk.UnpackedFragPaths.ToArray();
                    RestoreNotes.Instance.BytesTransferred += dpk.UnpackedBytes;
                    // The peer name is taken from the package file name, so the frag count is
                    // credited to that name.
                    var storageName = Common.Packaging.PackageFileNameFormatter.GetPeerNameFromPackageName(WorkItem);
                    ReceivedPackageCache.Add(storageName, result.FragsReceived.Length);
                    result.ShouldContinue = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed. The caller sees ShouldContinue false, and
                // FragsReceived null unless it was already set.
                LANVADEXLogger.Error(LogKey.Restore, "Error in package receiver.", ex);
            }
            return result;
        }
    }
}
