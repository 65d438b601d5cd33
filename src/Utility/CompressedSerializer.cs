/*
 * Ungzips a byte array fully into memory. The generic form then reads the result with
 * BinaryFormatter and casts it to the requested type.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace ObriVex.Utility
{
    public class CompressedSerializer
    {
        public static byte[] Decompress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    zip.CopyTo(output);
                }
                return output.ToArray();
            }
        }

        public static T Decompress<T>(byte[] data)
        {
            // If the stored object is not a T, the cast throws InvalidCastException.
            return (T)new BinaryFormatter().Deserialize(new MemoryStream(Decompress(data)));
        }
    }
}
