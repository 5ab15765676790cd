using System.IO;
using SOLROTIA.IO.Crypto;

namespace SOLROTIA.IO.Persistence
{
    /// <summary>
    /// This abstract class provides the functionality for all IPersistedObjects inheriting from it.
    /// </summary>
    public abstract class EncryptedVPO : VersionedPersistedObject
    {
        /// <summary>
        /// This constructor creates a new instance of an object that inherits from IPersistedObject. It will either create
        /// a new persisted file from scratch, or use a previously persisted file.
        /// </summary>
        /// <param name="fullPath">The full path to the previously persisted file</param>
        public EncryptedVPO(string fullPath)
            : base(fullPath)
        {
        }

        /// <summary>
        /// This constructor creates a new instance of an object that inherits from IPersistedObject. It will create
        /// a new persisted file from scratch.
        /// </summary>
        public EncryptedVPO()
            : base()
        {
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. Everything the base class writes passes
        /// through the DES wrapper from Encrypt.
        /// </summary>
        protected override Stream CreateNew(string fullPath)
        {
            return Encrypt.EncryptDES(File.Open(fullPath, FileMode.Create));
        }

        protected override Stream OpenExisting(string fullPath)
        {
            // The file is read back through DES, matching the wrapping that CreateNew applies.
            return Decrypt.DecryptDES(File.OpenRead(fullPath));
        }
    }
}
