using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Frags.ReliabilityRating;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;
using SOLROTIA.Shared.FragData;
using File = SOLROTIA.IO.File;

namespace SOLROTIA.Backup
{
    /// <summary>
    /// Settles the frags a transfer thread sent from a drop box ("peer.guid.chunk.frag.Jacket.Sent"):
    /// records each as stored on its peer in the Frags database, deletes it, and moves the source
    /// files that have no frag left in outgoing on to complete.
    /// </summary>
    public class SentFragProcessor
    {
        private readonly DropBox dropBox;
        private readonly OperationCanceller canceller;

        public SentFragProcessor(DropBox dBox)
            : this(dBox, new OperationCanceller())
        {
        }

        private SentFragProcessor(DropBox dBox, OperationCanceller oc)
        {
            dropBox = dBox;
            canceller = oc;
        }

        /// <summary>
        /// The sent frags an earlier run left in any of this machine's drop boxes.
        /// </summary>
        public static void ProcessAllDropBoxes(OperationCanceller oc)
        {
            foreach (OutgoingDropBox box in new OutgoingDropBoxList(ErasureCodeCounts.MaxFragsPossible, CurrentConfig.Instance.MachineStorageName, oc))
            {
                new SentFragProcessor(box, oc).ProcessSentFrags();
            }
        }

        public void ProcessSentFrags()
        {
            var fragsByPeer = new Dictionary<Guid, List<FragDescription>>();
            var pathsByPeer = new Dictionary<Guid, List<string>>();
            foreach (string path in dropBox.GetContents("*.Jacket.Sent"))
            {
                Guid peer, sourceFile;
                int chunkID, fragID;
                try
                {
                    FileNameHelper.GetSentFragDescFromPath(path, out peer, out sourceFile, out chunkID, out fragID);
                }
                catch (Exception e)
                {
                    if (!(e is InvalidDataException) && !(e is FormatException))
                        throw;
                    LANVADEXLogger.Error(LogKey.SendActivity, "Wrong format sent frag name: " + path, e);
                    File.Delete(path);
                    continue;
                }
                if (!fragsByPeer.ContainsKey(peer))
                {
                    fragsByPeer[peer] = new List<FragDescription>();
                    pathsByPeer[peer] = new List<string>();
                }
                fragsByPeer[peer].Add(new FragDescription(sourceFile, chunkID, fragID));
                pathsByPeer[peer].Add(path);
            }

            var sourceFiles = new HashSet<Guid>();
            foreach (var peerFrags in fragsByPeer)
            {
                if (canceller.IsCancellationPending)
                    return;
                int machineID = new StorageMachineUpdater(peerFrags.Key, canceller).AddOrSelect();
                if (!SourcedFragsHelper.InsertOrIgnoreFragDescriptions(peerFrags.Value, machineID, canceller))
                    continue;
                foreach (string path in pathsByPeer[peerFrags.Key])
                {
                    File.Delete(path);
                }
                sourceFiles.UnionWith(peerFrags.Value.Select(frag => frag.SourceFileGUID));
            }

            List<Guid> transferred = sourceFiles.Where(file => OutgoingDropBoxList.Contains(ErasureCodeCounts.MaxFragsPossible,
                CurrentConfig.Instance.MachineStorageName, file + "*.Jacket", canceller) == false).ToList();
            if (transferred.Count > 0)
            {
                ClientSourceFile.UpdateToCompleteAfterTransferred(ReliabilityRatingHelper.SelectRatings(transferred, canceller), canceller);
            }
        }
    }
}
