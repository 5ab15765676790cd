/*
 * Identifies one frag by source file GUID, chunk ID and frag ID, and keeps those values in range:
 * chunk 0 to 32767, frag 0 to 100. The binary form is 24 bytes: the GUID's 16 bytes, then two
 * int32s. Equality, hash and ordering all use the three values, and ordering sorts by GUID, then
 * chunk, then frag. Two list types reuse this record. FragDescriptionList stores its entries
 * grouped through HierarchicalFragDescList. FragDescriptionList2 stores a version, a count and the
 * flat 24-byte records, and it can give an MD5 hash of its sorted contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using SOLROTIA.IO;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Shared.Exceptions;

namespace SOLROTIA.Shared.FragData {
    /// <summary>
    /// Instances are mutable and are reused by FragDescriptionPool, so Initialize overwrites all
    /// three values in place.
    /// </summary>
    public class FragDescription : IPersistedObject, IComparable<FragDescription> {
        public Guid SourceFileGUID { get; protected set; }

        public int ChunkID { get; protected set; }

        public int FragID { get; protected set; }

        /// <summary>
        /// Starts with an empty GUID and zero IDs; the pool and the readers fill it through
        /// Initialize.
        /// </summary>
        public FragDescription() { }

        public FragDescription(Guid sourceFileGUID, int chunkID, int fragID) {
            Initialize(sourceFileGUID, chunkID, fragID);
        }

        /// <summary>
        /// Valid ranges are chunkID 0 to 32767 and fragID 0 to 100 inclusive; e.g. (5, 101) throws
        /// "fragID &gt; 100". The checks run in order, so a value that breaks several rules reports
        /// the first one.
        /// </summary>
        private static void CheckArgs(int chunkID, int fragID) {
            if (chunkID < 0) {
                throw new InvalidFragDescriptionException("chunkID < 0");
            }
            if (fragID < 0) {
                throw new InvalidFragDescriptionException("fragID < 0");
            }
            if (fragID > 100) {
                throw new InvalidFragDescriptionException("fragID > 100");
            }
            if (chunkID > Int16.MaxValue) {
                throw new InvalidFragDescriptionException("chunkID > Int16.MaxValue");
            }
        }

        #region ToString

        /// <summary>
        /// Gives text such as a GUID followed by ".3.7"; Frag.SaveToDisk uses it as the file name.
        /// </summary>
        public override string ToString() {
            return string.Format("{0}.{1}.{2}", this.SourceFileGUID.ToString(), this.ChunkID, this.FragID);
        }

        #endregion


        #region IPersistedObject Members

        /// <summary>
        /// Validation runs before assignment, so a rejected call leaves the previous values in
        /// place.
        /// </summary>
        public void Initialize(Guid sourceFileGUID, int chunkID, int fragID) {
            FragDescription.CheckArgs(chunkID, fragID);
            SourceFileGUID = sourceFileGUID;
            ChunkID = chunkID;
            FragID = fragID;
        }

        public void Initialize(byte[] objectBytes) {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(objectBytes)) {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(ms)) {
                    this.Initialize(reader);
                }
            }
        }

        /// <summary>
        /// Reads the 24-byte layout that WriteData produces. Unlike the argument form, this assigns
        /// the values before CheckArgs runs, so a rejected read leaves them on the object.
        /// </summary>
        public void Initialize(System.IO.BinaryReader reader) {
            try {
                // A short read returns fewer than 16 bytes, and the Guid constructor then throws
                // ArgumentException, which is caught below.
                SourceFileGUID = new Guid(reader.ReadBytes(16));
                ChunkID = reader.ReadInt32();
                FragID = reader.ReadInt32();
                FragDescription.CheckArgs(ChunkID, FragID);
            } catch (ArgumentException) {
                throw new InvalidFragDescriptionException();
            } catch (System.IO.EndOfStreamException) {
                throw new InvalidFragDescriptionException();
            }
        }

        public void WriteData(System.IO.BinaryWriter writer) {
            // Checking here keeps an out-of-range description from being written, because
            // Initialize would reject it on reading.
            FragDescription.CheckArgs(ChunkID, FragID);

            writer.Write(SourceFileGUID.ToByteArray());
            writer.Write(ChunkID);
            writer.Write(FragID);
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

        #region computer sciency stuff

        public override bool Equals(object obj) {
            FragDescription compareTo = obj as FragDescription;

            if (compareTo == null)
                return false;

            // Value equality on all three values, the same test as operator ==.
            return (this.SourceFileGUID == compareTo.SourceFileGUID) && (this.ChunkID == compareTo.ChunkID) && (this.FragID == compareTo.FragID);
        }

        public override int GetHashCode() {
            // Equal descriptions give equal sums, which keeps this consistent with Equals; the
            // addition wraps in the default unchecked context.
            return this.SourceFileGUID.GetHashCode() + this.ChunkID + this.FragID;
        }

        #endregion

        /// <summary>
        /// ReferenceEquals handles the case where both are null. The casts to object stop the null
        /// checks from calling this operator again.
        /// </summary>
        public static bool operator ==(FragDescription a, FragDescription b) {
            if (System.Object.ReferenceEquals(a, b))
                return true;

            if (((object)a == null) || ((object)b == null))
                return false;

            return (a.SourceFileGUID == b.SourceFileGUID) && (a.ChunkID == b.ChunkID) && (a.FragID == b.FragID);
        }

        public static bool operator !=(FragDescription a, FragDescription b) {
            return !(a == b);
        }

        /// <summary>
        /// Orders by GUID, then chunk, then frag; e.g. with the same GUID, chunk 2 frag 9 sorts
        /// before chunk 3 frag 0. A null on either side throws ArgumentNullException instead of
        /// being ordered.
        /// </summary>
        static int CompareFragDescs(FragDescription fd1, FragDescription fd2) {
            if (fd1 == null || fd2 == null) {
                throw new ArgumentNullException("Frag descriptions");
            }
            if (fd1.SourceFileGUID == fd2.SourceFileGUID) {
                if (fd1.ChunkID == fd2.ChunkID) {
                    return fd1.FragID.CompareTo(fd2.FragID);
                } else {
                    return fd1.ChunkID.CompareTo(fd2.ChunkID);
                }
            }
            return fd1.SourceFileGUID.CompareTo(fd2.SourceFileGUID);
        }

        /// <summary>
        /// List.Sort in FragDescriptionList2.GetHash uses this order, so that hash depends on it.
        /// </summary>
        public int CompareTo(FragDescription other) {
            return FragDescription.CompareFragDescs(this, other);
        }
    }

    /// <summary>
    /// Stored through HierarchicalFragDescList, so each GUID and each chunk ID under it is written
    /// once, not once per entry.
    /// </summary>
    public class FragDescriptionList : List<FragDescription>, IPersistedObject {
        #region IPersistedObject Members

        public void Initialize(byte[] objectBytes) {
            // Empty input leaves the list unchanged instead of reading a count.
            if (objectBytes.Length > 0) {
                using (System.IO.Stream ms = new System.IO.MemoryStream(objectBytes)) {
                    using (System.IO.BinaryReader reader = new System.IO.BinaryReader(ms)) {
                        this.Initialize(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Appends to any items already present. The new descriptions come from
        /// FragDescriptionPool, which validates ranges, so bad stored IDs throw
        /// InvalidFragDescriptionException.
        /// </summary>
        public void Initialize(System.IO.BinaryReader reader) {
            HierarchicalFragDescList hierList = new HierarchicalFragDescList(reader);
            foreach (var fragDesc in hierList.ToFragDescList()) {
                this.Add(fragDesc);
            }
        }

        /// <summary>
        /// Entries are grouped by GUID and then by chunk before writing, so the stored order
        /// follows that grouping, not list order; duplicates are kept. No range check runs on this
        /// path.
        /// </summary>
        public void WriteData(System.IO.BinaryWriter writer) {
            HierarchicalFragDescList hierList = new HierarchicalFragDescList(this);
            hierList.WriteData(writer);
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
    }

    /// <summary>
    /// The flat format is an int32 version, an int32 count, then each description's 24 bytes in
    /// list order.
    /// </summary>
    public class FragDescriptionList2 : List<FragDescription>, IPersistedObject {
        /// <summary>
        /// Holds the version read from the stream, and stays 0 until Initialize(BinaryReader) runs;
        /// the rest of the read does not depend on it.
        /// </summary>
        public int FileVersion { get; private set; }
        /// <summary>
        /// Always 1 and written as the header, so reading and then writing stamps version 1
        /// whatever FileVersion held.
        /// </summary>
        public int ObjectVersion { get { return 1; } }

        public FragDescriptionList2(IEnumerable<FragDescription> initDescs) {
            AddRange(initDescs);
        }
        public FragDescriptionList2() {}

        #region IPersistedObject Members

        public void Initialize(byte[] objectBytes) {
            // Empty input leaves FileVersion at 0 and the list unchanged.
            if (objectBytes.Length > 0) {
                using (System.IO.Stream ms = new System.IO.MemoryStream(objectBytes)) {
                    using (System.IO.BinaryReader reader = new System.IO.BinaryReader(ms)) {
                        this.Initialize(reader);
                    }
                }
            }
        }

        public void Initialize(System.IO.BinaryReader reader) {
            FileVersion = reader.ReadInt32();
            int numItems = reader.ReadInt32();
            // A count of zero or less reads nothing. Each entry is a new FragDescription, not one
            // from the pool, and is checked by its own Initialize.
            for (int i = 0; i < numItems; i++) {
                FragDescription fragDesc = new FragDescription();
                fragDesc.Initialize(reader);
                Add(fragDesc);
            }
        }

        public void WriteData(System.IO.BinaryWriter writer) {
            writer.Write(ObjectVersion);
            writer.Write(this.Count);
            foreach (var fragDesc in this) {
                fragDesc.WriteData(writer);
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

        public string GetHash() {
            // Sorting makes the hash independent of insertion order, e.g. [B, A] and [A, B] hash
            // the same, but it also reorders this list in place.
            this.Sort();
            var rawBytes = GetObjectBytes();
            using(var hasher = new System.Security.Cryptography.MD5CryptoServiceProvider()) {
                // MD5 gives 16 bytes, so the result is a 24-character Base64 string.
                return System.Convert.ToBase64String(hasher.ComputeHash(rawBytes, 0, rawBytes.Length));
            }
        }
        #endregion
    }
}
