using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Common.ChunkData
{
    /// <summary>
    /// One chunk of a protected file: the file's storage name and the chunk's number.
    /// </summary>
    public class ChunkDescription : IEquatable<ChunkDescription>
    {
        public ChunkDescription(Guid sourceFileGUID, int chunkID)
        {
            SourceFileGUID = sourceFileGUID;
            ChunkID = chunkID;
        }

        public Guid SourceFileGUID { get; private set; }

        public int ChunkID { get; private set; }

        public bool Equals(ChunkDescription other)
        {
            return other != null && SourceFileGUID == other.SourceFileGUID && ChunkID == other.ChunkID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ChunkDescription);
        }

        public override int GetHashCode()
        {
            return SourceFileGUID.GetHashCode() ^ ChunkID;
        }
    }

    /// <summary>
    /// A list of chunks as a restore request carries it: a count, then each file's 16-byte storage
    /// name and chunk number. Bytes that do not hold exactly that are refused.
    /// </summary>
    public class ChunkDescriptionList : List<ChunkDescription>, IPersistedObject
    {
        public ChunkDescriptionList()
        {
        }

        public ChunkDescriptionList(IEnumerable<ChunkDescription> chunks)
            : base(chunks)
        {
        }

        public ChunkDescriptionList(BinaryReader reader)
        {
            Initialize(reader);
        }

        public void Initialize(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
            {
                throw new InvalidDataException("Negative chunk count.");
            }
            for (int i = 0; i < count; i++)
            {
                Guid file = new Guid(reader.ReadBytes(16));
                Add(new ChunkDescription(file, reader.ReadInt32()));
            }
        }

        public void Initialize(byte[] objectBytes)
        {
            if (objectBytes.Length > 0)
            {
                using (MemoryStream stream = new MemoryStream(objectBytes))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    Initialize(reader);
                    if (stream.Position != stream.Length)
                    {
                        throw new InvalidDataException("The bytes do not hold a chunk list.");
                    }
                }
            }
        }

        public void WriteData(BinaryWriter writer)
        {
            writer.Write(Count);
            foreach (ChunkDescription chunk in this)
            {
                writer.Write(chunk.SourceFileGUID.ToByteArray());
                writer.Write(chunk.ChunkID);
            }
        }

        public byte[] GetObjectBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteData(writer);
                return stream.ToArray();
            }
        }
    }
}
