/*
 * FragReceiver's result: the chunks with enough frags to rebuild, and a byte count it leaves at 0.
 */
using System.Collections.Generic;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Restore.Workers;
namespace SOLROTIA.Restore.Workers
{
    internal class FragReceiverResult : RestoreWorkResult
    {
        public List<ChunkDescription> ChunksReadyForRebuild { get; set; }
        public long BytesUnpacked { get; set; }
    }
}
