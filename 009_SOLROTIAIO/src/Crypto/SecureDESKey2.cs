/*
 * Keeps one DES key and IV per machine: first use either loads them from a file under the common
 * application data folder or generates and saves new ones. Both values are stored wrapped with
 * DPAPI in LocalMachine scope plus fixed entropy. The file layout comes from
 * VersionedPersistedObject: a version number, then the IV and the key, each preceded by its
 * length. DesKey caches the unwrapped provider for the rest of the process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Logging;
using System.Globalization;

namespace SOLROTIA.IO.Crypto    
{
    public class SecureDESKey2 : VersionedPersistedObject
    {
        public static readonly string AppDataPath = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"\TormeTec");
        const string DES_KEY_NAME = "key3.dat";
        /// <summary>
        /// Together with the lock below, volatile gives double-checked initialization: only one
        /// thread loads or creates the key file, and the others see the finished provider.
        /// </summary>
        private static volatile DESCryptoServiceProvider _desKey = null;
        private static readonly object _desKeyLock = new object();

        public static DESCryptoServiceProvider DesKey
        {
            get
            {
                if (_desKey == null)
                {
                    lock (_desKeyLock)
                    {
                        if (_desKey == null)
                        {
                            InitializeDESKey();
                        }
                    }
                }
                return _desKey;
            }
        }

        public static readonly string DES_KEY_PATH = string.Format("{0}\\{1}", AppDataPath, DES_KEY_NAME);

        private byte[] _key;
        private byte[] _iv;
        /// <summary>
        /// Protect and Unprotect must use identical entropy bytes, so changing them makes existing
        /// key files unreadable.
        /// </summary>
        private static byte[] entropy = Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");

        public static void InitializeDESKey()
        {
            // Calling this directly replaces the cached provider. If the file was removed, a new
            // random key is made, and data encrypted under the old key can no longer be decrypted.
            _desKey = GetDESKey();
        }

        /// <summary>
        /// Loading constructor: the base reads DES_KEY_PATH and calls InternalInitialize, and a
        /// truncated file is deleted there before the exception propagates.
        /// </summary>
        private SecureDESKey2()
            : base(DES_KEY_PATH)
        {
        }

        /// <summary>
        /// Used only when creating a key: the base default constructor reads nothing, and the
        /// already-wrapped bytes are held for SaveToDisk.
        /// </summary>
        private SecureDESKey2(byte[] key, byte[] iv)
        {
            _key = key;
            _iv = iv;
        }

        /// <summary>
        /// Only the file is removed; the cached DesKey stays in use until InitializeDESKey runs
        /// again.
        /// </summary>
        public static bool DeleteDESKey()
        {
            if (File.Exists(DES_KEY_PATH))
            {
                File.Delete(DES_KEY_PATH);
                return true;
            }
            return false;
        }

        public static DESCryptoServiceProvider GetDESKey()
        {
            if (!System.IO.File.Exists(DES_KEY_PATH))
            {
                return CreateNewDESKey();
            }
            SecureDESKey2 loadedKey = new SecureDESKey2();
            DESCryptoServiceProvider serviceProvider = new DESCryptoServiceProvider();
            // Unprotect needs the same entropy and must run on the machine that protected the
            // bytes, because LocalMachine scope ties them to that machine.
            serviceProvider.Key = ProtectedData.Unprotect(loadedKey._key, entropy, DataProtectionScope.LocalMachine);
            serviceProvider.IV = ProtectedData.Unprotect(loadedKey._iv, entropy, DataProtectionScope.LocalMachine);
            return serviceProvider;
        }

        public static DESCryptoServiceProvider CreateNewDESKey()
        {
            // A fresh provider starts with a random key and IV. These are wrapped before saving,
            // and the unwrapped provider is returned for immediate use.
            DESCryptoServiceProvider newdesKey = new DESCryptoServiceProvider();
            // Encrypt the data so it is more secure when persisting it to disk.
            SecureDESKey2 newKey = new SecureDESKey2(ProtectedData.Protect(newdesKey.Key, entropy, DataProtectionScope.LocalMachine),
                ProtectedData.Protect(newdesKey.IV, entropy, DataProtectionScope.LocalMachine));
            // The target folder must already exist, because File.Open with FileMode.Create does
            // not create directories.
            newKey.SaveToDisk();
            return newdesKey;
        }

        private void SaveToDisk()
        {
            base.SaveToDisk(DES_KEY_PATH);
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }

        protected override void InternalInitialize(BinaryReader reader)
        {
            // The read order must match WriteInternalData exactly: IV first, then key, each after
            // an Int32 length.
            int ivLen = reader.ReadInt32();
            _iv = reader.ReadBytes(ivLen);

            int keyLen = reader.ReadInt32();
            _key = reader.ReadBytes(keyLen);
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            // Each array is length-prefixed because the DPAPI-wrapped blobs are longer than the
            // 8-byte DES values and their size is not fixed.
            writer.Write(_iv.Length);
            writer.Write(_iv);

            writer.Write(_key.Length);
            writer.Write(_key);
        }
    }
}
