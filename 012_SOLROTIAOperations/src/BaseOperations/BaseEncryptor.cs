/*
 * Decrypts data with a symmetric cipher chosen by EncryptionType, from buffer to buffer or from
 * stream to stream, and builds the configured algorithm instance that both paths use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;

namespace SOLROTIA.Operations.BaseOperations
{
  public static class BaseEncryptor
  {
    public const int BlockBitCount = 128;
    public const int KeyBitCount = 256;

    public static long GetEncryptedSize(long length)
    {
      // Rounds up to the next multiple of 16 and adds a full block when the length is already
      // aligned: 20 gives 32, and 32 gives 48.
      return length + (16 - (length % 16));
    }

    public static int Decrypt(byte[] inBuffer, int inLength, byte[] outBuffer, EncryptionType type, byte[] key, byte[] IV)
    {
      // Only this buffer overload enforces a 256-bit (32-byte) key; the stream overload leaves key
      // size to the algorithm.
      if (key.Length * 8 != KeyBitCount)
      {
        throw new ArgumentOutOfRangeException("Key size must be of length " + KeyBitCount);
      }

      using (var decryptor = GetSymmetricAlgorithm(type, key, IV).CreateDecryptor())
      {
        using (var input = new MemoryStream(inBuffer, 0, inLength))
        {
          // outBuffer is wrapped in a fixed-size stream, so plaintext longer than the buffer makes
          // the copy throw.
          using (var output = new MemoryStream(outBuffer))
          {
            using (var cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
            {
              return OperationHelpers.ReadWrite(cryptoStream, output);
            }
          }
        }
      }
    }

    public static void Decrypt(Stream input, Stream output, EncryptionType type, byte[] key, byte[] IV, Func<bool> checkCancel)
    {
      using (var decryptor = GetSymmetricAlgorithm(type, key, IV).CreateDecryptor())
      {
        using (var cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
        {
          // The CryptoStream decrypts as it reads from input while ReadWrite copies to output,
          // polling checkCancel.
          OperationHelpers.ReadWrite(cryptoStream, output, checkCancel);
        }
      }
    }

    public static SymmetricAlgorithm GetSymmetricAlgorithm(EncryptionType cType, byte[] key, byte[] iv)
    {
      SymmetricAlgorithm algorithm = null;

      switch (cType)
      {
        case EncryptionType.TripleDES:
          algorithm = new TripleDESCryptoServiceProvider();
          break;
        case EncryptionType.Rijndael:
          algorithm = new RijndaelManaged();
          break;
        case EncryptionType.RC2:
          algorithm = new RC2CryptoServiceProvider();
          break;
        case EncryptionType.AES:
          algorithm = new AesCryptoServiceProvider();
          break;
        // Any unlisted type falls back to AES.
        default:
          algorithm = new AesCryptoServiceProvider();
          break;
      }

      // Key and block sizes follow the supplied key and IV; setting these throws for
      // sizes the algorithm does not support.
      algorithm.KeySize = key.Length * 8;
      algorithm.Key = key;
      algorithm.BlockSize = iv.Length * 8;
      algorithm.IV = iv;

      return algorithm;
    }
  }
}
