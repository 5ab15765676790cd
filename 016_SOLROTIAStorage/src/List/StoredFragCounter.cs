/*
 * Counts dictionary records matching a chunk filter for a machine pair by enumerating a
 * DictionaryDTOList in full.
 */
using System;
using SOLROTIA.Common.Threading;
using SOLROTIA.Common.ChunkData;
using System.Collections.Generic;
using System.Linq;

namespace SOLROTIA.Storage.List
{
    public static class StoredFragCounter
    {
        public static Int32 GetCount(Guid sourceMachineName, Guid workingMachineName, HashSet<ChunkDescription> chunksFilter, OperationCanceller oc)
        {
            // A null filter leaves both filters unset, so every record is read and counted.
            return new DictionaryDTOList(sourceMachineName, workingMachineName, chunksFilter, oc).Count();
        }
    }
}
