/*
 * Base for objects saved as a binary record: optional leading data from PreWriteData, then a
 * two-byte version, then the subclass's own fields. WriteData always stamps the current
 * ObjectVersion, while Initialize stores the version it reads in FileVersion, where
 * InternalInitialize can see it. Records load from a file, a byte array or a reader, and save to a
 * file or bytes. The path used to load or save is kept for Delete.
 */
using System;
using System.Linq;
using System.IO;

namespace SOLROTIA.IO.Persistence
{
    public abstract class VersionedPersistedObject : IPersistedObject
    {
        #region Fields

        private string _fullPath;

        #endregion Fields

        #region Constructors

        public VersionedPersistedObject()
        {
            // A fresh object has nothing stored yet, so it starts at the current version.
            FileVersion = ObjectVersion;
        }

        public VersionedPersistedObject(string fullPath)
        {
            _fullPath = fullPath;

            if (!File.Exists(_fullPath))
                throw new FileNotFoundException("Cannot load object from non-existant file: " + _fullPath);
            
            try
            {
                using (Stream s = OpenExisting(_fullPath))
                {
                    Initialize(s);
                }
            }
            catch (EndOfStreamException)
            {
                // A truncated file makes reading end early; the file is deleted before the
                // exception propagates, so the next load of this path finds no file instead of the
                // same bad data.
                File.Delete(_fullPath);
                throw;
            }
           

        }

        #endregion Constructors

        #region Properties

        protected ushort FileVersion { get; set; }

        protected abstract UInt16 ObjectVersion { get; }

        #endregion Properties

        #region Protected Methods

        protected abstract void InternalInitialize(System.IO.BinaryReader reader);

        protected abstract void WriteInternalData(System.IO.BinaryWriter writer);

        #endregion Protected Methods

        #region Public Methods

        public void Initialize(byte[] objectBytes)
        {
            // An empty array leaves the object untouched, including FileVersion.
            if (objectBytes.Length > 0)
            {
                using (Stream s = new System.IO.MemoryStream(objectBytes))
                {
                    Initialize(s);
                }
            }
        }

        protected virtual void PreInitialize(System.IO.BinaryReader reader)
        {
        }

        protected virtual void PreWriteData(System.IO.BinaryWriter writer)
        {
        }

        public void Initialize(System.IO.BinaryReader reader)
        {
            PreInitialize(reader);
            // The read order must mirror WriteData: pre-data, version, body. For example,
            // ObjectVersion 3 is written as the bytes 03 00.
            FileVersion = reader.ReadUInt16();
            InternalInitialize(reader);
        }

        public void WriteData(System.IO.BinaryWriter writer)
        {
            PreWriteData(writer);
            writer.Write(ObjectVersion);
            WriteInternalData(writer);
        }

        protected void Initialize(Stream stream)
        {
            // Disposing the reader also closes the stream it was given.
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
            {
                Initialize(reader);
            }
        }

        protected virtual System.IO.Stream CreateNew(string fullPath)
        {
            // FileMode.Create replaces any existing file; subclasses may override this and
            // OpenExisting to change how files are opened.
            return File.Open(fullPath, System.IO.FileMode.Create);
        }

        protected virtual System.IO.Stream OpenExisting(string fullPath)
        {
            return File.OpenRead(fullPath);
        }

        public virtual byte[] GetObjectBytes()
        {
            using (System.IO.MemoryStream m = new System.IO.MemoryStream())
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(m))
                {
                    WriteData(writer);
                    return m.ToArray();
                }
            }
        }

        public virtual void SaveToDisk(string fullPath)
        {
            using (Stream fs = CreateNew(fullPath))
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(fs))
                {
                    WriteData(writer);
                    fs.Flush();
                }
            }
            // The path is recorded only after a successful write, which is what lets Delete work
            // on a newly saved object.
            _fullPath = fullPath;
        }

        public virtual void Delete()
        {
            if (string.IsNullOrEmpty(_fullPath))
                throw new InvalidOperationException("Cannot delete persisted object before it is persisted. i.e. no file info exists");

            // A recorded path whose file is already gone is ignored rather than treated as an
            // error.
            if (File.Exists(_fullPath))
                File.Delete(_fullPath);
        }

        #endregion Public Methods
    }
}
