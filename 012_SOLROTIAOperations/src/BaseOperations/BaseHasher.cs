/*
 * Computes a Base64 hash of a stream or byte array with the algorithm picked by HashType. The
 * stream is read in chunks through a pooled buffer, and each chunk is fed to the algorithm until
 * the stream ends or the cancel callback returns true. The byte-array overloads wrap the data in a
 * MemoryStream and reuse HashStream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SOLROTIA.IO;
using Convert = System.Convert;

namespace SOLROTIA.Operations.BaseOperations
{
    /// <summary>
    /// BaseHasher
    /// </summary>
    public static class BaseHasher
    {
        /// <summary>
        /// Hashes the stream.
        /// </summary>
        /// <param name="inStream">inStream.</param>
        /// <returns> <see cref="System.String"/></returns>
        public static string HashStream(Stream inStream, HashType type, Func<bool> checkCancel)
        {
            // Reading Length requires a seekable stream. An empty input is rejected here rather
            // than hashed.
            if (inStream.Length == 0)
                throw new ArgumentOutOfRangeException("Empty stream");

            string hash = "";

            using (HashAlgorithm hashAlgo = GetHashAlgorithmFromType(type))
            {
                int amtRead = -1;
                // The 4 MiB buffer is borrowed from a shared pool, and disposing it returns the
                // buffer to the pool.
                using (var rwb = new ReusableReadWriteBuffer())
                {
                    while ((amtRead = inStream.Read(rwb.Value, 0, rwb.Value.Length)) > 0)
                    {
                        if (checkCancel())
                        {
                            break;
                        }
                        // With a null output buffer, TransformBlock only advances the hash state
                        // by the amtRead bytes just read.
                        hashAlgo.TransformBlock(rwb.Value, 0, amtRead, null, 0);
                    }

                    // Feed an empty block to end the hashing process
                    hashAlgo.TransformFinalBlock(rwb.Value, 0, 0);
                    // Hash is only readable after TransformFinalBlock. For example, SHA512's 64
                    // bytes become 88 Base64 characters, and a 4-byte CRC becomes 8.
                    hash = Convert.ToBase64String(hashAlgo.Hash);
                }
            }
            return hash;
        }

        public static string HashBytes(byte[] data, HashType type, Func<bool> checkCancel)
        {
            using (var ms = new MemoryStream(data))
            {
                return HashStream(ms, type, checkCancel);
            }
        }

        /// <summary>
        /// Only the first dataLength bytes are hashed, and this overload cannot be cancelled.
        /// </summary>
        public static string HashBytes(byte[] data, int dataLength, HashType type)
        {
            using (var ms = new MemoryStream(data, 0, dataLength))
            {
                return HashStream(ms, type, () => false);
            }
        }

        /// <summary>
        /// The caller owns the returned algorithm and must dispose it, as HashStream does with its
        /// using block.
        /// </summary>
        public static HashAlgorithm GetHashAlgorithmFromType(HashType type)
        {
            switch (type)
            {
                case HashType.CRC:
                    return new Force.Crc32.Crc32Algorithm();
                case HashType.MD5:
                    return new MD5CryptoServiceProvider();
                case HashType.SHA1:
                    return new SHA1Managed();
                case HashType.SHA256:
                    return new SHA256Managed();
                case HashType.SHA384:
                    return new SHA384Managed();
                case HashType.SHA512:
                    return new SHA512Managed();
                default:
                    throw new ArgumentOutOfRangeException("Unknown hash type!");
            }
        }
    } // End Class
} // End Namespace
