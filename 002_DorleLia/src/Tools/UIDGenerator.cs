/*
 * Makes identifiers: either a GUID as 32 hex digits without hyphens, or a string of letters and
 * digits drawn from a cryptographic random source.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DorleLia.Tools
{
    public static class UIDGenerator
    {
        private const string CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// A new unique id.
        /// </summary>
        public static string WebHash()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// n random letters and digits.
        /// </summary>
        public static string RandomString(int n)
        {
            var bytes = new byte[n];
            using (var random = new RNGCryptoServiceProvider())
                random.GetBytes(bytes);
            var result = new StringBuilder(n);
            foreach (byte b in bytes)
                result.Append(CHARS[b % CHARS.Length]);
            return result.ToString();
        }
    }
}
