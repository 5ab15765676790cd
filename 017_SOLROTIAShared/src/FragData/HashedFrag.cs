/*
 * Wraps a Frag with a hash string. The binary form is the hash as a BinaryWriter length-prefixed
 * string, followed by the Frag layout: description, int32 length, payload. Reading takes the inner
 * Frag from FragPool, so frags read this way are pooled; the five-argument constructor builds a
 * new Frag and description instead. The hash string is stored and written as given. SaveToDisk
 * hands off to the Frag, so only the payload reaches the file.
 */
using System;
using System.IO;

using SOLROTIA.IO;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.FragData {
    public class HashedFrag : IPersistedObject {
        public const HashType FragHashType = HashType.SHA512;
        
        public string Hash { get; set; }
        public Frag Fragment { get; set; }

        #region Constructors

        public HashedFrag() { }

        public HashedFrag(BinaryReader reader) {
            Initialize(reader);
        }

        public HashedFrag(Guid sourceFileGuid, int chunkID, int fragID, byte[] fragData, string hash) {
            // Uses the validating FragDescription constructor, so an out-of-range chunk or frag ID
            // throws InvalidFragDescriptionException here.
            Fragment = new Frag(new FragDescription(sourceFileGuid, chunkID, fragID), fragData);
            Hash = hash;
        }
        #endregion

        #region IPersistedObject Members

        /// <summary>
        /// An explicit interface implementation, callable only through an IPersistedObject
        /// reference; the reader overload below is public.
        /// </summary>
        void IPersistedObject.Initialize(byte[] objectBytes) {
            using (MemoryStream ms = new MemoryStream(objectBytes)) {
                using (BinaryReader reader = new BinaryReader(ms)) {
                    this.Initialize(reader);
                }
            }
        }

        public void Initialize(BinaryReader reader) {
            // ReadString expects BinaryWriter's 7-bit encoded length prefix, which matches
            // writer.Write(hash) below.
            Hash = reader.ReadString();
            // The Frag comes from FragPool, and HashedFragPool.Free returns it there together with
            // its description.
            Fragment = FragPool.Get(reader);
        }

        public static void WriteData(BinaryWriter writer, FragDescription description, byte[] data, int length, string hash) {
            // A null hash makes BinaryWriter.Write(string) throw before anything is written.
            writer.Write(hash);
            Frag.WriteData(writer, description, data, length);
        }

        public void WriteData(BinaryWriter writer) {
            HashedFrag.WriteData(writer, this.Fragment.Description, this.Fragment.Data, this.Fragment.Data.Length, this.Hash);
        }

        public byte[] GetObjectBytes() {
            using (MemoryStream ms = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(ms)) {
                    WriteData(writer);
                    return ms.ToArray();
                }
            }
        }
        #endregion

        public string SaveToDisk(string directory) {
            return Fragment.SaveToDisk(directory);
        }
    }
}
