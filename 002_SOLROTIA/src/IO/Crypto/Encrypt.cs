/*
 * Applies DES encryption with the same SecureDESKey2.DesKey key and IV that Decrypt uses, so its
 * output can be read back there. A byte array is encrypted in one pass, and a stream is wrapped so
 * that data is encrypted as it is written. Failures are logged under LogKey.DLBIO and thrown
 * again.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace SOLROTIA.IO.Crypto
{
    public class Encrypt
    {
        public static byte[] EncryptDES(byte[] plainBytes)
        {
            try
            {
                using (SymmetricAlgorithm crypt = new DESCryptoServiceProvider())
                {
                    using (System.IO.MemoryStream ms = new MemoryStream())
                    {
                        using (ICryptoTransform encryptor = crypt.CreateEncryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV))
                        {
                            using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                            {
                                cs.Write(plainBytes, 0, plainBytes.Length);
                            }
                        }
                        // Reached only after the CryptoStream is disposed, so the final padded
                        // block is already in the buffer.
                        return ms.ToArray();
                    }
                }
            } catch (Exception err) {
                SOLROTIA.Logging.LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.DLBIO, "Error Encrypting", err);
                throw err;
            }
        }

        public static System.IO.Stream EncryptDES(System.IO.Stream stream)
        {
            try
            {
                SymmetricAlgorithm crypt = new DESCryptoServiceProvider();
                // The caller must dispose the returned stream so the last padded block gets
                // written; disposing it also closes the wrapped stream.
                return new CryptoStream(stream, crypt.CreateEncryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV), CryptoStreamMode.Write);
                
            }
            catch (Exception err)
            {
                SOLROTIA.Logging.LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.DLBIO, "Error Encrypting", err);
                throw err;
            }
        }
    }
}
