/*
 * Lists frag descriptions one repository at a time, checking each repository before yielding its
 * entries. For each dictionary, records are sorted by drive caption and then repository name.
 * Consecutive records of one repository are gathered into an offset-keyed map. When the name
 * changes, or the records run out, GetVerifiedDescriptions checks that map against the repository.
 * A repository that fails the check is rescued, and its records are read again from the
 * dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using SOLROTIA.Common.Threading;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Storage.Repository;
using SOLROTIA.Database.FragWarehouse;

namespace SOLROTIA.Storage.List
{
    public class RSVList : BaseStorageList<FragDescription>
    {
        public RSVList(Guid sourceMachineName, Guid workingMachineName, OperationCanceller oc)
            : base(sourceMachineName, workingMachineName, oc)
        {
        }

        protected override IEnumerable<FragDescription> GetList()
        {
            foreach (DictionaryID dictID in new DictionaryIDList(SourceMachineName, WorkingMachineName, this.Canceller))
            {
                // Kept in offset order; Add throws if one repository group repeats an offset.
                SortedDictionary<int, FragDescription> offsetsAndDescs = new SortedDictionary<int, FragDescription>();
                // Null until the first record of this dictionary arrives; after that it names the
                // repository whose records are being collected.
                FragRepositoryID storeID = null;

                // Sorting makes a name change mark the end of a group. Because caption sorts
                // first, records (A,x),(A,y),(B,x) give three groups, x, y, x.
                foreach (DictionaryDTO fragDict in new DictionaryReader(dictID, Canceller).ReadAll().OrderBy(d => d.DriveCaption).ThenBy(d => d.RepositoryName))
                {
                    if (storeID == null)
                    {
                        storeID = new FragRepositoryID(dictID, fragDict.RepositoryName);
                    }

                    // A new name closes the previous group: flush it, then seed the map with the
                    // current record so that record is not lost.
                    if (storeID.Name != fragDict.RepositoryName)
                    {
                        foreach (var item in GetVerifiedDescriptions(storeID, offsetsAndDescs))
                        {
                            yield return item;
                        }

                        offsetsAndDescs.Clear();
                        offsetsAndDescs.Add(fragDict.RepositoryOffset, fragDict.Description);

                        storeID = new FragRepositoryID(dictID, fragDict.RepositoryName);
                    }
                    else
                    {
                        offsetsAndDescs.Add(fragDict.RepositoryOffset, fragDict.Description);
                    }
                }

                // Flushes the last group, which no name change closes; a dictionary with no
                // records leaves storeID null and is skipped.
                if (storeID != null && offsetsAndDescs.Any())
                {
                    foreach (var item in GetVerifiedDescriptions(storeID, offsetsAndDescs))
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Yields the collected descriptions in offset order if the repository confirms them.
        /// Otherwise it rescues the repository and yields what the dictionary then lists for that
        /// repository name, which may differ from the map.
        /// </summary>
        private IEnumerable<FragDescription> GetVerifiedDescriptions(FragRepositoryID storeID, SortedDictionary<int, FragDescription> offsetsAndDescs)
        {
            var store = new FragRepository(storeID);
            if (store.Exists(offsetsAndDescs))
            {
                foreach (FragDescription item in offsetsAndDescs.Values)
                {
                    yield return item;
                }
            }
            else
            {
                // The re-read comes after the rescue, so it reflects the dictionary once rescue
                // has returned.
                StorageRescuer.RescueSingleRepository(store, Canceller);
                foreach (DictionaryDTO dictItem in new DictionaryReader(store.ID.DictionaryID, Canceller).ReadOneStore(store.ID.Name))
                {
                    yield return dictItem.Description;
                }
            }
        }
    }
}
