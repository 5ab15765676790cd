/*
 * Identifies a fragment of a source file by GUID, zero-based chunk number and fragment number, and
 * persists single fragments and lists of them in a fixed binary layout through BinaryReader and
 * BinaryWriter. Each record is 16 GUID bytes followed by two Int32 values, and the list puts a
 * version and a count before its records. Reading and writing both run the same range check. The
 * list hash sorts the entries, serializes them and returns a Base64 MD5 digest, so the same
 * entries in any order give the same hash.
 */
using System.Security.Cryptography;
using SOLROTIA.Shared.Exceptions;
using SOLROTIA.IO.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SOLROTIA.Shared.FragData
{
    /// <summary>
    /// Equals, the == operator and CompareTo all decide on the same three fields: GUID, chunk and
    /// fragment.
    /// </summary>
    public class FragDescription : IPersistedObject, IComparable<FragDescription>
    {
        public Guid SourceFileGUID { get; protected set; }
        /// <summary>
        /// chunkID is the zero based chunk number
        /// </summary>
        public int ChunkID { get; protected set; }
        public int FragID { get; protected set; }
        
        public FragDescription()
        { }

        /// <summary>
        /// chunkID is zero based
        /// </summary>
        /// <param name="chunkID"></param>
        /// <param name="fragID"></param>
        public FragDescription(Guid sourceFileGUID, int chunkID, int fragID) 
        {
            Initialize(sourceFileGUID, chunkID, fragID);
        }

        /// <summary>
        /// Allowed ranges are chunk 0 to 32767 and fragment 0 to 100, both inclusive. For example,
        /// fragment 100 passes and fragment 101 throws.
        /// </summary>
        private static void CheckArgs(int chunkID, int fragID)
        {
            if (chunkID < 0)
                throw new InvalidFragDescriptionException("chunkID < 0");
            if (fragID < 0)
                throw new InvalidFragDescriptionException("fragID < 0");
            if (fragID > 100)
                throw new InvalidFragDescriptionException("fragID > 100");
            if (chunkID > Int16.MaxValue)
                throw new InvalidFragDescriptionException("chunkID > Int16.MaxValue");
        }

        public override string ToString()
        {
            // Joins the three fields with dots, so chunk 3, fragment 7 prints as the GUID followed
            // by ".3.7".
            return string.Format("{0}.{1}.{2}", SourceFileGUID.ToString(), 
                                                 ChunkID, 
                                                 FragID);
        }

        public void Initialize(Guid sourceFileGUID, int chunkID, int fragID)
        {
            CheckArgs(chunkID, fragID);
            SourceFileGUID = sourceFileGUID;
            ChunkID = chunkID;
            FragID = fragID;
        }

        /// <summary>
        /// Only the first 24 bytes are read, and any bytes after them are ignored.
        /// </summary>
        public void Initialize(byte[] objectBytes)
        {
            using (var stream = new MemoryStream(objectBytes))
                using (var reader = new BinaryReader(stream))
                    Initialize(reader);
        }
        
        public void Initialize(System.IO.BinaryReader reader)
        {
            try
            {
                // At the end of the stream, ReadBytes returns fewer than 16 bytes and the Guid
                // constructor then throws ArgumentException. A short Int32 read throws
                // EndOfStreamException. Both are turned into InvalidFragDescriptionException
                // below.
                SourceFileGUID = new Guid(reader.ReadBytes(16));
                ChunkID = reader.ReadInt32();
                FragID = reader.ReadInt32();
                CheckArgs(ChunkID, FragID);
            }
            catch (ArgumentException)
            {
                throw new InvalidFragDescriptionException();
            }
            catch (EndOfStreamException)
            {
                throw new InvalidFragDescriptionException();
            }
        }
        
        public void WriteData(System.IO.BinaryWriter writer)
        {
            // Checking again before writing keeps out-of-range values out of the serialized form,
            // even if a subclass set them through the protected setters.
            CheckArgs(ChunkID, FragID);
            writer.Write(SourceFileGUID.ToByteArray());
            writer.Write(ChunkID);
            writer.Write(FragID);
        }

        public byte[] GetObjectBytes()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    this.WriteData(writer);
                    // A single description always comes out as 24 bytes: 16 for the GUID and 4
                    // each for the chunk and fragment numbers.
                    return stream.ToArray();
                }
            }
        }

        public override bool Equals(object obj)
        {
            var frag = obj as FragDescription;
            if (frag == null)
                return false;

            if ((SourceFileGUID == frag.SourceFileGUID)
                && (ChunkID == frag.ChunkID)
                && (FragID == frag.FragID))
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Adding the fields lets unequal values collide, such as chunk 1 with fragment 2 and
            // chunk 2 with fragment 1. That is acceptable because only equal objects must share a
            // hash.
            var hash = SourceFileGUID.GetHashCode();
            hash += ChunkID;
            hash += FragID;
            return hash;
        } 

        public static bool operator ==(FragDescription a, FragDescription b)
        {
            // ReferenceEquals returns true when both sides are null. The object casts on the next
            // check avoid calling this operator recursively.
            if (Object.ReferenceEquals(a, b))
                return true;

            if (((object)a == null) || ((object)b == null))
                return false;

            if ((a.SourceFileGUID == b.SourceFileGUID)
                && (a.ChunkID == b.ChunkID)
                && (a.FragID == b.FragID))
                return true;

            return false;
        }

        public static bool operator !=(FragDescription a, FragDescription b)
        {
            return !(a == b);
        }

        private static int CompareFragDescs(FragDescription fd1, FragDescription fd2)
        {
            // A null argument throws here, unlike the == operator, which returns false. This null
            // test uses the overloaded == operator, which handles null without recursion.
            if ((fd1 == null) || (fd2 == null))
                throw new ArgumentNullException("Frag descriptions");

            if (fd1.SourceFileGUID == fd2.SourceFileGUID)
            {
                if (fd1.ChunkID == fd2.ChunkID)
                {
                    return fd1.FragID.CompareTo(fd2.FragID);
                }
                else
                {
                    return fd1.ChunkID.CompareTo(fd2.ChunkID);
                }
            }
            else
            {
                return fd1.SourceFileGUID.CompareTo(fd2.SourceFileGUID);
            }
        }

        public int CompareTo(FragDescription other)
        {
            return CompareFragDescs(this, other);
        }
    } 

    public class FragDescriptionList2 : List<FragDescription>, IPersistedObject
    {
        /// <summary>
        /// Eventually if we need to get fancier in processing this object we can use this as a flag
        /// </summary>
        public int FileVersion { get; private set; }
        /// <summary>
        /// Writing always stores version 1, while FileVersion keeps whatever value was read and
        /// stays 0 if nothing was read.
        /// </summary>
        public int ObjectVersion { get { return 1; } }
                
        public FragDescriptionList2(IEnumerable<FragDescription> initDescs)
        {
            AddRange(initDescs);
        }

        public FragDescriptionList2()
        { }

        public void Initialize(byte[] objectBytes)
        {
            // An empty array leaves the list untouched. Reading also appends to any entries
            // already in the list rather than replacing them.
            if (objectBytes.Length > 0)
            {
                using (var stream = new MemoryStream(objectBytes))
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        this.Initialize(reader);
                    }
                }
            }
        }

        public void Initialize(System.IO.BinaryReader reader)
        {
            this.FileVersion = reader.ReadInt32();
            // A zero or negative count reads no records. A bad record stops the loop with an
            // exception after the earlier records have already been added.
            Int32 count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                FragDescription desc = new FragDescription();
                desc.Initialize(reader);
                Add(desc);
            }
        }

        public void WriteData(BinaryWriter writer)
        {
            writer.Write(this.ObjectVersion);
            writer.Write(this.Count);
            foreach (FragDescription desc in this)
            {
                desc.WriteData(writer);
            }
        }

        public byte[] GetObjectBytes()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    this.WriteData(writer);
                    return stream.ToArray();
                }
            }
        }

        public string GetHash()
        {
            // Sorts in place using CompareTo, so the caller's list is reordered. The hashed bytes
            // include the version and the count as well as the records.
            this.Sort();
            var bytes = this.GetObjectBytes();
            using (HashAlgorithm hashAlg = new MD5CryptoServiceProvider())
            {
                // An MD5 digest is 16 bytes, which encodes to a 24-character Base64 string.
                return Convert.ToBase64String(hashAlg.ComputeHash(bytes, 0, bytes.Length));
            }
        }
    }
}
