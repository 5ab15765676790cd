/*
 * Reverses DES encryption using the key and IV from SecureDESKey2.DesKey, either on a whole byte
 * array or through a stream wrapper that decrypts as it is read. Failures are logged under
 * LogKey.DLBIO and then thrown again.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace SOLROTIA.IO.Crypto
{
    public class Decrypt
    {
        public static byte[] DecryptDES(byte[] encryptedBytes)
        {
            try
            {
                using (SymmetricAlgorithm crypt = new DESCryptoServiceProvider())
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (ICryptoTransform decryptor = crypt.CreateDecryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV))
                        {
                            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                            {
                                cs.Write(encryptedBytes, 0, encryptedBytes.Length);
                            }
                        }
                        // This runs after the CryptoStream is disposed, which flushes the final
                        // padded block; ToArray still works on the closed MemoryStream.
                        return ms.ToArray();
                    }
                }
            } catch (Exception err) {
                SOLROTIA.Logging.LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.DLBIO, "Error Decrypting", err);
                throw err;
            }
        }

        public static System.IO.Stream DecryptDES(System.IO.Stream stream)
        {
            try
            {
                SymmetricAlgorithm crypt = new DESCryptoServiceProvider();
                // Decryption happens as the caller reads; the caller owns the returned stream, and
                // disposing it also closes the wrapped stream.
                return new CryptoStream(stream, crypt.CreateDecryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV), CryptoStreamMode.Read);
                
            } catch (Exception err) {
                SOLROTIA.Logging.LANVADEXLogger.Error(SOLROTIA.Logging.LogKey.DLBIO, "Error Decrypting", err);
                throw err;
            }
        }
    }
}
