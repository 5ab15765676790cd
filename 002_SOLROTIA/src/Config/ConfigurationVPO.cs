/*
 * Holds the machine's registration settings and persists them through the EncryptedVPO base class
 * in a file named Config2.dat. WriteInternalData and InternalInitialize define the record layout
 * and must keep the same field order: server name, storage GUID as 16 bytes, password, then two
 * length-prefixed byte arrays. SaveToDisk creates the application data directory if it is missing,
 * then hands the full path to the base class. CreatedDate reads the creation time of the same file
 * name in a given directory.
 */
using System;
using System.IO;
using SOLROTIA.IO.Persistence;
using SOLROTIA.IO;

namespace SOLROTIA.Config
{
    internal class ConfigurationVPO : EncryptedVPO
    {
        private static readonly string FileName = "Config2.dat";

        internal ConfigurationVPO(string directoryPath)
            : base(SOLROTIA.IO.Path.Combine(directoryPath, FileName))
        {
        }

        /// <summary>
        /// Passes no path to the base; Registration uses this form because SaveToDisk supplies the
        /// path itself.
        /// </summary>
        internal ConfigurationVPO()
        {
        }
      
        public string ControlServerName { get; set; }

        public Guid MachineStorageName { get; set; }

        public string MachinePassword { get; set; }

        /// <summary>
        /// Exactly two entries are read and written; WriteInternalData needs both to be non-null
        /// and ignores any beyond index 1.
        /// </summary>
        public byte[][] CryptoData { get; set; }
        
        protected override ushort ObjectVersion
        {
            get 
            {
                return 1;
            }
        }

        public static DateTime CreatedDate(string directoryPath)
        {
            SOLROTIA.IO.FileInfo file = SOLROTIA.IO.FileInfoPool.Get(SOLROTIA.IO.Path.Combine(directoryPath, FileName));
            DateTime date = file.CreationTime;
            SOLROTIA.IO.FileInfoPool.Free(file);
            return date;
        }
           
        /*******************************
         * Serialize/Deserialize Methods
         *******************************/
        protected override void InternalInitialize(BinaryReader reader)
        {
            ControlServerName = reader.ReadString();
            // A GUID occupies a fixed 16 bytes, so it is read without a length prefix, matching
            // ToByteArray in WriteInternalData.
            MachineStorageName = new Guid(reader.ReadBytes(16));
            MachinePassword = reader.ReadString();

            CryptoData = new byte[2][];

            // Each crypto array carries its own Int32 length before its bytes; a 32-byte array is
            // stored as the value 32 followed by 32 bytes.
            int length = reader.ReadInt32();
            CryptoData[0] = reader.ReadBytes(length);
            length = reader.ReadInt32();
            CryptoData[1] = reader.ReadBytes(length);
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            writer.Write(ControlServerName);
            writer.Write(MachineStorageName.ToByteArray());
            writer.Write(MachinePassword);
            writer.Write(CryptoData[0].Length);
            writer.Write(CryptoData[0]);
            writer.Write(CryptoData[1].Length);
            writer.Write(CryptoData[1]);
        }

        internal void SaveToDisk()
        {
            // The target is always the application data directory, whatever path was passed to the
            // constructor.
            if (!SOLROTIA.IO.Directory.Exists(AppDataDirectory.Path))
                SOLROTIA.IO.Directory.CreateDirectory(AppDataDirectory.Path);

            base.SaveToDisk(SOLROTIA.IO.Path.Combine(AppDataDirectory.Path, FileName));
        }
    }
}
