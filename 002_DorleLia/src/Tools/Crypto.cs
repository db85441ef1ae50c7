/*
 * Turns a profile password into Base64 text and back with Rijndael under one fixed key and IV.
 * DecryptRijndaelManaged only accepts text made by EncryptRijndaelManaged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DorleLia.Tools
{
    /// <summary>
    /// Encrypts the saved profile passwords. The key and IV are fixed, so one text always gives the
    /// same result.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// 32 ASCII bytes make a 256-bit key. The IV is 16 bytes, the 128-bit block size that
        /// RijndaelManaged uses by default.
        /// </summary>
        private static readonly byte[] KEY = Encoding.ASCII.GetBytes("DorleLia.Profile.Password.Key.32");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("DorleLia.IV.0016");

        public static string EncryptRijndaelManaged(string text)
        {
            using (var rijndael = new RijndaelManaged { Key = KEY, IV = IV })
            using (var encryptor = rijndael.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // The final block is padded, so five bytes of text become one 16-byte block and 24
                // Base64 characters.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string DecryptRijndaelManaged(string text)
        {
            using (var rijndael = new RijndaelManaged { Key = KEY, IV = IV })
            using (var decryptor = rijndael.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
