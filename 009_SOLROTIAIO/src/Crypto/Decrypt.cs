/*
 * Decrypts DES data with the process-wide key and IV from SecureDESKey2.DesKey, so it can only
 * reverse what Encrypt produced under that same persisted key. The byte-array overload decrypts
 * everything into memory, while the stream overload returns a wrapper that decrypts as it is read.
 * Failures are logged under the cryptography key and then rethrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SOLROTIA.Logging;

namespace SOLROTIA.IO.Crypto
{
    public class Decrypt
    {
        public static byte[] DecryptDES(byte[] encryptedBytes)
        {
            try
            {
                using (SymmetricAlgorithm algorithm = new DESCryptoServiceProvider())
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        using (ICryptoTransform transform = algorithm.CreateDecryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                            {
                                // Ciphertext goes through a write-mode decryptor into the memory
                                // stream, but the last block, with its padding removed, only
                                // arrives when this CryptoStream is disposed at the end of its
                                // using.
                                cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                            }
                        }
                        // ToArray runs after that disposal, so the result holds all the plaintext.
                        // A wrong key or truncated input surfaces as a CryptographicException
                        // during disposal and lands in the catch.
                        return stream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error((LogKey)SOLROTIALogKey.Cryptography, "Error Decrypting", ex);
                throw ex;
            }
        }

        public static Stream DecryptDES(Stream stream)
        {
            try
            {
                // The caller owns the returned stream and decrypts by reading from it. Errors
                // raised while reading happen outside this try and are not logged here.
                return new CryptoStream(stream, new DESCryptoServiceProvider().CreateDecryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV), CryptoStreamMode.Read);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error((LogKey)SOLROTIALogKey.Cryptography, "Error Decrypting", ex);
                throw ex;
            }
        }
    }
}
