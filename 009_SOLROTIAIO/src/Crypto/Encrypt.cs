/*
 * Encrypts data with DES using the shared key and IV from SecureDESKey2.DesKey, mirroring Decrypt
 * so that its output can be reversed there. The byte-array overload returns the whole ciphertext
 * at once, while the stream overload returns a writer that encrypts into the caller's stream.
 * Failures are logged under the cryptography key and then rethrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SOLROTIA.Logging;

namespace SOLROTIA.IO.Crypto
{
    public class Encrypt
    {
        public static byte[] EncryptDES(byte[] plainBytes)
        {
            try
            {
                using (SymmetricAlgorithm algorithm = new DESCryptoServiceProvider())
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        using (ICryptoTransform transform = algorithm.CreateEncryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                            {
                                // With the provider's default PKCS7 padding, output is rounded up
                                // to the next multiple of the 8-byte block and always grows: 10
                                // bytes become 16, and 16 become 24.
                                cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                            }
                        }
                        // ToArray follows the CryptoStream's disposal, which is what writes the
                        // final padded block.
                        return stream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error((LogKey)SOLROTIALogKey.Cryptography, "Error Encrypting", ex);
                throw ex;
            }
        }

        public static Stream EncryptDES(Stream stream)
        {
            try
            {
                // Callers write plaintext into the returned stream and must dispose it so the
                // final padded block reaches the underlying stream. Disposing it also closes that
                // underlying stream.
                return new CryptoStream(stream, new DESCryptoServiceProvider().CreateEncryptor(SecureDESKey2.DesKey.Key, SecureDESKey2.DesKey.IV), CryptoStreamMode.Write);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error((LogKey)SOLROTIALogKey.Cryptography, "Error Encrypting", ex);
                throw ex;
            }
        }
    }
}
