/*
 * Returns the 16-byte MD5 digest of a byte array, using a new hasher for each call.
 */
using System.Security.Cryptography;

namespace ObriVex.Utility.Security
{
    public class MD5Util
    {
        public static byte[] MD5Array(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }
    }
}
