/*
 * Collects byte arrays in the order they are put and returns their concatenation as one new array.
 */
using System.IO;

namespace ObriVex.Utility
{
    public class ByteBuffer
    {
        private readonly MemoryStream stream = new MemoryStream();

        public void Put(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public byte[] ToByteArray()
        {
            return stream.ToArray();
        }
    }
}
