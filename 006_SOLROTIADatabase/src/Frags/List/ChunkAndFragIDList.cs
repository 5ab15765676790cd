using System;
using System.Collections.Generic;

namespace SOLROTIA.Database.Frags.List
{
    /// <summary>
    /// Data structure used to index ChunkIDs and a corresponding list of FragIDs
    /// </summary>
    public class ChunkAndFragIDList
    {
        /// <summary>
        /// Maps each chunk ID to the set of its frag IDs. Because the values are a set, adding the
        /// same pair twice leaves a single entry.
        /// </summary>
        private Dictionary<int, HashSet<int>> backingStore = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// Gets the count of chunk IDs in the container
        /// </summary>
        public int Count
        {
            get
            {
                return this.backingStore.Count;
            }
        }

        /// <summary>
        /// List of FragIDs contained with a chunk ID
        /// </summary>
        /// <param name="chunkID">Look up this chunk ID</param>
        /// <returns>A list of frag IDs contained within the chunkID</returns>
        public HashSet<int> this[int chunkID]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown chunk ID, so check with
                // ContainsChunkID first. The indexer returns the live set, so changes to it change
                // this list.
                return this.backingStore[chunkID];
            }
        }


        /// <summary>
        /// False if this list does not contain a ChunkID
        /// </summary>
        public bool ContainsChunkID(int chunkID)
        {
            return this.backingStore.ContainsKey(chunkID);
        }

        /// <summary>
        /// False if this list does not contain the FragID within the ChunkID
        /// </summary>
        public bool Contains(int chunkID, int fragID)
        {
            return (this.backingStore.ContainsKey(chunkID) && this.backingStore[chunkID].Contains(fragID) );
        }

        /// <summary>
        /// Mark a ChunkIDs FragID as existing in the collection
        /// </summary>
        /// <param name="chunkID">Add within this chunkID</param>
        /// <param name="fragID">Add this fragID</param>
        public void Add(int chunkID, int fragID)
        {
            if (this.backingStore.ContainsKey(chunkID))
            {
                this.backingStore[chunkID].Add(fragID);
            }
            else
            {
                HashSet<int> list = new HashSet<int>();
                list.Add(fragID);
                this.backingStore.Add(chunkID, list);
            }
        }
    }
}
