/*
 * Stores the registration settings (server name, storage GUID, password and two byte arrays) as
 * one versioned record through the encrypted persistence base class. The base class calls the two
 * overrides to read and write the body, so they must keep the same field order. CurrentConfig
 * reads its values through the directory-taking constructor. Registration fills a parameterless
 * instance and calls SaveToDisk, which writes into the shared data folder.
 */
using System;
using System.IO;

using FileInfo = SOLROTIA.IO.FileInfo;
using FileInfoPool = SOLROTIA.IO.FileInfoPool;
using Path = SOLROTIA.IO.Path;

namespace SOLROTIA.Config
{
    internal class ConfigurationVPO : IO.Persistence.EncryptedVPO
    {
        private const string FileName = "Config2.dat";

        public string ControlServerName { get; set; }
        public Guid MachineStorageName { get; set; }
        public string MachinePassword { get; set; }
        public byte[][] CryptoData { get; set; }

        internal ConfigurationVPO(string directoryPath)
            : base(Path.Combine(directoryPath, FileName))
        {
        }

        internal ConfigurationVPO()
        {
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }

        /// <summary>
        /// Borrows a pooled file info for the settings file, reads its creation time and returns
        /// the object to the pool before handing back the time.
        /// </summary>
        public static DateTime CreatedDate(string directoryPath)
        {
            var fi = FileInfoPool.Get(Path.Combine(directoryPath, FileName));
            DateTime result = fi.CreationTime;
            FileInfoPool.Free(fi);
            return result;
        }

        /// <summary>
        /// Mirrors WriteInternalData field for field. The GUID is 16 raw bytes, and each byte array
        /// is preceded by its Int32 length, so exactly two arrays are always rebuilt.
        /// </summary>
        protected override void InternalInitialize(BinaryReader reader)
        {
            ControlServerName = reader.ReadString();
            MachineStorageName = new Guid(reader.ReadBytes(16));
            MachinePassword = reader.ReadString();
            CryptoData = new byte[2][];
            Int32 count = reader.ReadInt32();
            CryptoData[0] = reader.ReadBytes(count);
            count = reader.ReadInt32();
            CryptoData[1] = reader.ReadBytes(count);
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            writer.Write(ControlServerName);
            writer.Write(MachineStorageName.ToByteArray());
            writer.Write(MachinePassword);
            // The length prefix tells the reader how many bytes follow. A 3-byte array, for
            // example, is written as the Int32 3 and then its 3 bytes. Only arrays 0 and 1 are
            // written.
            writer.Write(CryptoData[0].Length);
            writer.Write(CryptoData[0]);
            writer.Write(CryptoData[1].Length);
            writer.Write(CryptoData[1]);
        }

        internal void SaveToDisk()
        {
            // Creates the shared folder first so the first save on a machine has somewhere to
            // write.
            if (!IO.Directory.Exists(AppDataDirectory.Path))
            {
                IO.Directory.CreateDirectory(AppDataDirectory.Path);
            }
            SaveToDisk(Path.Combine(AppDataDirectory.Path, FileName));
        }
    }
}
