/*
 * Hashes a prefix of a byte array with HMAC-MD5 keyed by a fixed salt, and turns the 16-byte
 * digest into a Guid.
 */
using System;
using System.Security.Cryptography;

namespace SOLROTIA.Storage
{
    public static class FragHasher
    {
        private static byte[] salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public static byte[] MD5WithSalt(byte[] valueToHash, int length)
        {
            using (HMACMD5 hmac = new HMACMD5(salt))            
            {
                return hmac.ComputeHash(valueToHash, 0, length);
            }
        }

        public static Guid MD5ToGuid(byte[] value, int length)
        {
            // The HMAC-MD5 digest is exactly 16 bytes, the length the Guid byte-array constructor
            // requires.
            return new Guid(SOLROTIA.Storage.FragHasher.MD5WithSalt(value, length));
        }
    }
}
