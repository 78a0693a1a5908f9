using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BaldrPatcher.Helpers
{
    public static class Utils
    {
        /// <summary>The file's MD5 as upper-case hex, the form the patch server answers with.</summary>
        public static string GetMD5Checksum(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(MD5.HashData(stream));
        }

        public static Task<byte[]> ReadBytesAsync(string path) => File.ReadAllBytesAsync(path);

        public static Task WriteBytesAsync(byte[] bytes, string path) => File.WriteAllBytesAsync(path, bytes);
    }
}
