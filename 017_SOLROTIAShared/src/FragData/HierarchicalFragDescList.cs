/*
 * A three-level map from source GUID to chunk ID to the list of frag IDs, used as the compact
 * stored form of FragDescriptionList. The stream holds an int32 GUID count; for each GUID, 16
 * bytes and an int32 chunk count; for each chunk, its int32 ID, an int32 frag count and the frag
 * IDs. One GUID with chunk 1 frags 0 and 1 and chunk 2 frag 0 takes 4+16+4+16+12 = 52 bytes,
 * against 72 for three separate 24-byte descriptions. One constructor groups a flat list and the
 * other reads a stream. ToFragDescList flattens the map back into pooled descriptions.
 */
using System;
using System.IO;
using System.Collections.Generic;

using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.FragData {
    internal class HierarchicalFragDescList :
        Dictionary<Guid, Dictionary<int, List<int>>>,
        IPersistedObject {
        /// <summary>
        /// An empty list gives an empty map, which writes as a single zero count.
        /// </summary>
        public HierarchicalFragDescList(List<FragDescription> baseList) {
            ConvertToOptimized(baseList);
        }

        public HierarchicalFragDescList(BinaryReader reader) {
            Initialize(reader);
        }

        #region IPersistedObject Members

        public void Initialize(byte[] objectBytes) {
            // Empty input leaves the map empty.
            if (objectBytes.Length > 0) {
                using (System.IO.Stream ms = new System.IO.MemoryStream(objectBytes)) {
                    using (System.IO.BinaryReader reader = new System.IO.BinaryReader(ms)) {
                        this.Initialize(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Counts are not checked against the stream size: a truncated stream ends in
        /// EndOfStreamException from the reader, or in ArgumentException when the Guid gets fewer
        /// than 16 bytes.
        /// </summary>
        public void Initialize(System.IO.BinaryReader reader) {
            int numFileIds = reader.ReadInt32();
            for (int fileIdCtr = 0; fileIdCtr < numFileIds; fileIdCtr++) {
                Guid currFileGuid = new Guid(reader.ReadBytes(16));
                // Add throws ArgumentException if a GUID repeats in the stream; the same holds for
                // a chunk ID repeated under one GUID.
                this.Add(currFileGuid, new Dictionary<int, List<int>>());
                int numChunks = reader.ReadInt32();
                for (int chunkCtr = 0; chunkCtr < numChunks; chunkCtr++) {
                    int currChunkID = reader.ReadInt32();
                    this[currFileGuid].Add(currChunkID, new List<int>());
                    int numFrags = reader.ReadInt32();
                    for (int fragCtr = 0; fragCtr < numFrags; fragCtr++) {
                        // Frag IDs are not range-checked here; that happens when ToFragDescList
                        // builds descriptions.
                        this[currFileGuid][currChunkID].Add(reader.ReadInt32());
                    }
                }
            }
        }

        /// <summary>
        /// Writes the exact shape Initialize reads, in the dictionaries' enumeration order.
        /// </summary>
        public void WriteData(System.IO.BinaryWriter writer) {
            writer.Write(this.Count);
            foreach (Guid fileGuid in this.Keys) {
                writer.Write(fileGuid.ToByteArray());
                writer.Write(this[fileGuid].Count);
                foreach (int chunkID in this[fileGuid].Keys) {
                    writer.Write(chunkID);
                    writer.Write(this[fileGuid][chunkID].Count);
                    foreach (int fragID in this[fileGuid][chunkID]) {
                        writer.Write(fragID);
                    }
                }
            }
        }

        public byte[] GetObjectBytes() {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(ms)) {
                    WriteData(writer);
                    return ms.ToArray();
                }
            }
        }
        #endregion

        /// <summary>
        /// Gives one description per stored frag ID, duplicates included, each from
        /// FragDescriptionPool, which range-checks and throws InvalidFragDescriptionException on
        /// bad values.
        /// </summary>
        public List<FragDescription> ToFragDescList() {
            List<FragDescription> retVal = new List<FragDescription>();
            foreach (var msnGUID in this.Keys) {
                foreach (var chunkID in this[msnGUID].Keys) {
                    foreach (var fragID in this[msnGUID][chunkID]) {
                        retVal.Add(FragDescriptionPool.Get(msnGUID, chunkID, fragID));
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Starts a chunk's list with that description's frag ID.
        /// </summary>
        static List<int> GetNewFragList(FragDescription desc) {
            List<int> lstFragIDs = new List<int>();
            lstFragIDs.Add(desc.FragID);
            return lstFragIDs;
        }

        /// <summary>
        /// One pass over the list. A known GUID and chunk get the frag ID appended, a new chunk
        /// under a known GUID gets a one-item list, and a new GUID gets a new inner map; e.g.
        /// (G,1,0), (G,1,1), (G,2,0) yields G → {1: [0,1], 2: [0]}. Frag IDs keep list order within
        /// a chunk.
        /// </summary>
        private void ConvertToOptimized(List<FragDescription> baseList) {
            foreach (var fragDesc in baseList) {
                if (this.ContainsKey(fragDesc.SourceFileGUID)) {
                    Dictionary<int, List<int>> file2 = this[fragDesc.SourceFileGUID];
                    if (file2.ContainsKey(fragDesc.ChunkID)) {
                        file2[fragDesc.ChunkID].Add(fragDesc.FragID);
                    } else {
                        var lstFragIDs = GetNewFragList(fragDesc);
                        file2.Add(fragDesc.ChunkID, lstFragIDs);
                    }
                } else {
                    var d2 = new Dictionary<int, List<int>>();
                    d2.Add(fragDesc.ChunkID, GetNewFragList(fragDesc));
                    this.Add(fragDesc.SourceFileGUID, d2);
                }
            }
        }
    }
}
