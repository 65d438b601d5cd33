/*
 * Static helpers that convert between hex text and bytes and that join or slice byte arrays with
 * block copies.
 */
using System;

namespace ObriVex.Utility
{
    public class ByteHelper
    {
        public static byte[] HexToBytes(string hex)
        {
            // Integer halving drops an odd trailing digit, and either letter case parses, so
            // "00a1FF" gives 00 A1 FF.
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public static string ToHexRaw(byte[] bytes)
        {
            // Gives uppercase pairs with no separators, so 00 A1 FF becomes "00A1FF".
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static byte[] Join(byte[] first, byte[] second)
        {
            var bytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
            return bytes;
        }

        public static byte[] SubBytes(byte[] buffer, int start, int length)
        {
            var bytes = new byte[length];
            Buffer.BlockCopy(buffer, start, bytes, 0, length);
            return bytes;
        }
    }
}
