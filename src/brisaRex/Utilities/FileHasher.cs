using System;
using System.IO;
using System.Security.Cryptography;

namespace brisaRex.Utilities
{
    public static class FileHasher
    {
        /// <summary>
        /// True when the file's MD5 equals the hex string, in either case.
        /// </summary>
        public static bool VerifyMd5Hash(string fileName, string md5)
        {
            using (MD5 hasher = MD5.Create())
            using (FileStream stream = File.OpenRead(fileName))
            {
                string hash = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "");
                return String.Equals(hash, md5, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
