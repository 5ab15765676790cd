/*
 * Derives a password as Base64 of SHA-256 over the ASCII bytes of the base password followed by
 * the upper-cased user name, so user-name case does not change the result.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace SOLROTIA.Shared
{
    public static class SRSConverter
    {
        public static string GetSRSPassword(string basePass, string userName)
        {
            // Encoding.ASCII turns non-ASCII characters into '?', so such inputs can give the same
            // bytes.
            var inputBytes = Encoding.ASCII.GetBytes(basePass + userName.ToUpperInvariant());
            using (HashAlgorithm hasher = new SHA256Managed())
            {
                return System.Convert.ToBase64String(hasher.ComputeHash(inputBytes));
            }
        }
    }
}
