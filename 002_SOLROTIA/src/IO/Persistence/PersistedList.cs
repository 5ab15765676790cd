using System.Collections.Generic;
using System.IO;

namespace SOLROTIA.IO.Persistence
{
    /// <summary>
    /// This class adds the ability for a typed List to be persisted.
    /// </summary>
    /// <typeparam name="T">The type of the List to persist. This type must inherit 
    /// from IPersistedObject</typeparam>
    public class PersistedList<T> : List<T>, IPersistedObject where T : IPersistedObject, new()
    {
        /// <summary>
        /// This method creates a new instance of the PersistedList class.
        /// </summary>
        public PersistedList()
        {

        }

        /// <summary>
        /// This method creates a new instance of the PersistedList class.
        /// </summary>
        /// <param name="baseList">The base list to copy items from</param>
        public PersistedList(IEnumerable<T> baseList) : base(baseList)
        {

        }

        /// <summary>
        /// This method creates a new instance of the PersistedList class.
        /// </summary>
        /// <param name="reader">The BinaryReader instance to read the persisted
        /// object from</param>
        public PersistedList(BinaryReader reader)
        {
            // Reads the layout that WriteData produces; see Initialize(BinaryReader).
            this.Initialize(reader);
        }

        #region IPersistedObject Members

        /// <summary>
        /// This method initializes the instance of the class from a persisted object stream.
        /// </summary>
        /// <param name="objectBytes">The object bytes to create the persisted object
        /// from</param>
        public void Initialize(byte[] objectBytes)
        {
            // An empty array leaves the list as it is instead of failing on the missing count.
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

        /// <summary>
        /// This method initializes the instance of the class from a persisted object stream.
        /// </summary>
        /// <param name="reader">The BinaryReader instance to read the persisted
        /// object from</param>
        public void Initialize(BinaryReader reader)
        {
            // Layout: an Int32 count, then each item in its own WriteData format, with no lengths
            // between items. Each T.Initialize must read exactly what its WriteData wrote, or
            // every later item is misread. Items are appended to existing ones, and a negative
            // count reads none.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // Each entry gets a fresh instance, which the new() constraint allows, so no
                // instance is shared between entries.
                T t = new T();
                t.Initialize(reader);

                this.Add(t);
            }
        }
        #endregion

        #region IPersistedObject Members

        /// <summary>
        /// This method writes the persisted object.
        /// </summary>
        /// <param name="writer">The BinaryWriter to write the persisted data</param>
        public void WriteData(BinaryWriter writer)
        {
            // The count precedes the items so the reader knows how many T instances to construct.
            writer.Write(this.Count);
            foreach(T t in this)
            {
                t.WriteData(writer);
            }            
        }

        #endregion

        public byte[] GetObjectBytes()
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memStream))
                {
                    this.WriteData(writer);
                    // ToArray copies the bytes, so the result stays valid after both streams are
                    // disposed.
                    return memStream.ToArray();
                }
            }
        }
    }
}
