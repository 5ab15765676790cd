/*
 * Streams dictionary records for each dictionary that DictionaryIDList yields for a source and
 * working machine pair. They can be narrowed by a chunk set or a frag-description list given at
 * construction. GetList is an iterator, so readers are created and records pulled only as the
 * caller enumerates.
 */
using System.Collections.Generic;
using System;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.Common.ChunkData;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Storage.List
{
    public class DictionaryDTOList : BaseStorageList<DictionaryDTO>
    {
        /// <summary>
        /// Page size passed to each filtered read; the unfiltered ReadAll path does not use it.
        /// </summary>
        private const int PageSize = 10000;
        /// <summary>
        /// Each constructor sets at most one of the two filters; when both stay null, every record
        /// of every dictionary is returned.
        /// </summary>
        private readonly HashSet<ChunkDescription> Chunks;
        private readonly List<FragDescription> FragDescriptions = null;
        public DictionaryDTOList(Guid sourceMachineName, Guid workingMachineName, OperationCanceller oc)
            : base(sourceMachineName, workingMachineName, oc)
        {

        }

        public DictionaryDTOList(Guid sourceMachineName, Guid workingMachineName, HashSet<ChunkDescription> chunks, OperationCanceller oc)
            : base(sourceMachineName, workingMachineName, oc)
        {
            this.Chunks = chunks;
        }

        public DictionaryDTOList(Guid sourceMachineName, Guid workingMachineName, List<FragDescription> fragDescs, OperationCanceller oc)
            : base(sourceMachineName, workingMachineName, oc)
        {
            this.FragDescriptions = fragDescs;
        }

        protected override IEnumerable<DictionaryDTO> GetList()
        {
            foreach (DictionaryID dictionaryID in new DictionaryIDList(SourceMachineName, WorkingMachineName, this.Canceller))
            {
                DictionaryReader dictReader = new DictionaryReader(dictionaryID, Canceller);

                // The chunk filter is tested before the frag-description filter, so it would win
                // if both were ever set.
                if (this.Chunks != null)
                {
                    foreach (var d in dictReader.ReadFiltered(this.Chunks, PageSize))
                    {
                        yield return d;
                    }
                }
                else if (FragDescriptions != null)
                {
                    // AsReadOnly hands the reader a read-only wrapper rather than the list itself.
                    foreach (var d in dictReader.ReadFiltered(FragDescriptions.AsReadOnly(), PageSize))
                    {
                        yield return d;
                    }
                }
                else
                {
                    foreach (var d in dictReader.ReadAll())
                    {
                        yield return d;
                    }
                }
            }
        }
    }
}
