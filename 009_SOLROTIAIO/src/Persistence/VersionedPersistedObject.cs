using System;
using System.IO;

namespace SOLROTIA.IO.Persistence
{
    /// <summary>
    /// Stream layout: whatever PreWriteData writes, then a UInt16 version, then the derived data.
    /// Reading must mirror this order exactly.
    /// </summary>
    public abstract class VersionedPersistedObject : IPersistedObject
    {
        private string _fullPath;

        protected abstract UInt16 ObjectVersion { get; }

        protected ushort FileVersion { get; set; }

        /// <summary>
        /// Used to deserialize a new object
        /// </summary>
        /// <param name="objectBytes">the bytes containing the serialized data</param>
        public void Initialize(byte[] objectBytes)
        {
            // An empty array leaves the object in its constructed state rather than throwing.
            if (objectBytes.Length > 0)
            {
                using (Stream stream = new MemoryStream(objectBytes))
                {
                    Initialize(stream);
                }
            }
        }
        protected virtual void PreInitialize(BinaryReader reader)
        {
        }

        protected abstract void InternalInitialize(BinaryReader reader);

        public void Initialize(BinaryReader reader)
        {
            PreInitialize(reader);

            // FileVersion holds the version read from the data, while WriteData always writes
            // ObjectVersion.
            FileVersion = reader.ReadUInt16();
            this.InternalInitialize(reader);
        }
        
        protected virtual void PreWriteData(BinaryWriter writer)
        {
            
        }
        protected abstract void WriteInternalData(BinaryWriter writer);

        /// <summary>
        /// Writes object data to a byte stream.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void WriteData(BinaryWriter writer)
        {
            PreWriteData(writer);

            writer.Write(ObjectVersion);
            WriteInternalData(writer);
        }

        public VersionedPersistedObject()
        {
            // Calls the abstract ObjectVersion from the constructor, before derived constructors
            // run, so derived getters must not depend on instance fields.
            this.FileVersion = ObjectVersion;
        }
        /// <summary>
        /// Creates from binary.
        /// </summary>
        /// <param name="fullPath">The full path to the .bin file.</param>
        public VersionedPersistedObject(string fullPath)
        {
            _fullPath = fullPath;
            if (!File.Exists(_fullPath))
            {
                throw new FileNotFoundException("Cannot load object from non-existant file: " + _fullPath);
            }
            try
            {
                // FileVersion is not preset here; it comes from the file.
                using (Stream stream = OpenExisting(_fullPath))
                {
                    Initialize(stream);
                }
            }
            catch (EndOfStreamException) // corrupt
            {
                // EndOfStreamException means the file is shorter than its layout. The file is
                // deleted before rethrowing, so the next load finds no file. Other exceptions
                // leave the file in place.
                File.Delete(_fullPath);
                throw;
            }
        }

        protected void Initialize(Stream stream)
        {
            // Disposing the BinaryReader also closes the stream.
            using (BinaryReader reader = new BinaryReader(stream))
            {
                Initialize(reader);
            }
        }

        /// <summary>
        /// Opens a stream for writing the bytes. Derived classes may override this to customize
        /// what the stream looks like that data is writen to. This can be useful, for example, for 
        /// encrypting or compressing data.
        /// 
        /// Default implementation returns an uncompresed stream.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <returns></returns>
        protected virtual Stream CreateNew(string fullPath)
        {
            // FileMode.Create truncates any existing file.
            return File.Open(fullPath, FileMode.Create);
        }
        protected virtual Stream OpenExisting(string fullPath)
        {
            return File.OpenRead(fullPath);
        }

        /// <summary>
        /// Gets the object bytes.
        /// </summary>
        /// <returns></returns>
        public virtual byte[] GetObjectBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    WriteData(writer);
                    return stream.ToArray();
                }
            }
        }
        
        /// <summary>
        /// Saves to disk as a binary file to the file given.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        public virtual void SaveToDisk(string fullPath)
        {
            using (Stream stream = CreateNew(fullPath))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    WriteData(writer);
                    stream.Flush();
                }
            }
            // The path is recorded only after a successful write. Delete therefore refuses on an
            // object that was never saved or loaded.
            _fullPath = fullPath;
        }

        public virtual void Delete()
        {
            if (string.IsNullOrEmpty(_fullPath))
            {
                throw new InvalidOperationException("Cannot delete persisted object before it is persisted. i.e. no file info exists");
            }
            if(File.Exists(_fullPath))
            {
                File.Delete(_fullPath);
            }
        }
    }
}
