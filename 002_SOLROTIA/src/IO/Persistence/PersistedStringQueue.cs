using System.Collections.Generic;
using System.IO;

namespace SOLROTIA.IO.Persistence
{
    /// <summary>
    /// This class adds the ability for a string Queue to be persisted.
    /// </summary>
    public class PersistedStringQueue : Queue<string>, IPersistedObject
    {
        /// <summary>
        /// This constructor creates a new instance of the PersistedStringQueue class.
        /// </summary>
        public PersistedStringQueue()
        {
        }

        /// <summary>
        /// This constructor creates a new instance of the PersistedStringQueue class.
        /// </summary>
        /// <param name="reader">The BinaryReader instance to read the persisted
        /// object from</param>
        public PersistedStringQueue(BinaryReader reader)
        {
            this.Initialize(reader);
        }

        #region IInitializeFromBinaryReader Members

        /// <summary>
        /// This method initializes the instance of the class from a persisted object stream.
        /// </summary>
        /// <param name="reader">The BinaryReader instance to read the persisted
        /// object from</param>
        public void Initialize(BinaryReader reader)
        {
            // Same layout as PersistedStringList: an Int32 count, then length-prefixed strings.
            // Entries are enqueued in file order behind any already queued, so the first one
            // written is dequeued first.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Enqueue(reader.ReadString());
            }
        }

        #endregion

        #region IInitializeFromBinaryWriter Members

        /// <summary>
        /// This method writes the persisted object.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write the persisted data</param>
        public void WriteData(BinaryWriter writer)
        {
            writer.Write(Count);
            // Queue enumeration runs from head to tail without removing items, so the saved order
            // matches dequeue order.
            foreach (string item in this)
            {
                // A null entry makes BinaryWriter.Write throw.
                writer.Write(item);
            }
        }

        #endregion

        /// <summary>
        /// This method initializes the instance of the class from a persisted object stream.
        /// </summary>
        /// <param name="objectBytes">The object bytes to create the persisted object
        /// from</param>
        public void Initialize(byte[] objectBytes)
        {
            // An empty array leaves the queue unchanged.
            if (objectBytes.Length > 0)
            {
                using (Stream memStream = new MemoryStream(objectBytes))
                {
                    using (BinaryReader reader = new BinaryReader(memStream))
                    {
                        this.Initialize(reader);
                    }
                }
            }
        }

        public byte[] GetObjectBytes()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memStream))
                {
                    this.WriteData(writer);
                    return memStream.ToArray();
                }
            }
        }
    }
}
