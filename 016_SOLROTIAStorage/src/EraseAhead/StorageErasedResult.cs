/*
 * Holds the on-disk byte total and the paths of frag files removed by an erase pass.
 */
using System.Collections.Generic;

namespace SOLROTIA.Storage.EraseAhead
{
    public class StorageErasedResult
    {
        public long ErasedSizeBytes { get; set; }
        public List<string> ErasedFrags = new List<string>();
    }
}
