/*
 * Encrypts and decrypts byte arrays with TEA. Each 8-byte block is two machine-order words, and
 * the 16-byte key is split into four words. Encrypt pads, then ciphers block by block; Decrypt
 * reverses each block and strips as many bytes as the last byte says.
 */
using System;

namespace ObriVex.Utility.Security
{
    // TEA，16 字节密钥，按 8 字节分组，末尾按 PKCS#7 补齐，解密后去掉补齐字节
    public class TEA
    {
        private const uint Delta = 0x9E3779B9;

        public byte[] Encrypt(byte[] data, byte[] key)
        {
            // A whole extra block is added when the length is already a multiple of 8. So 5 bytes
            // get three bytes of value 3, while 0 or 8 bytes get eight bytes of value 8.
            var pad = 8 - data.Length % 8;
            var buf = new byte[data.Length + pad];
            Buffer.BlockCopy(data, 0, buf, 0, data.Length);
            for (var i = data.Length; i < buf.Length; i++)
            {
                buf[i] = (byte)pad;
            }
            var k = Key(key);
            for (var i = 0; i < buf.Length; i += 8)
            {
                uint v0 = BitConverter.ToUInt32(buf, i), v1 = BitConverter.ToUInt32(buf, i + 4), sum = 0;
                for (var n = 0; n < 32; n++)
                {
                    sum += Delta;
                    v0 += ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
                    v1 += ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
                }
                Put(buf, i, v0, v1);
            }
            return buf;
        }

        public byte[] Decrypt(byte[] data, byte[] key)
        {
            var buf = (byte[])data.Clone();
            var k = Key(key);
            for (var i = 0; i < buf.Length; i += 8)
            {
                // The sum starts at Delta times 32 kept to 32 bits (0x13C6EF3720 truncated to
                // 0xC6EF3720), the value Encrypt ends on. Each round undoes Encrypt's two updates
                // in reverse order.
                uint v0 = BitConverter.ToUInt32(buf, i), v1 = BitConverter.ToUInt32(buf, i + 4), sum = 0xC6EF3720;
                for (var n = 0; n < 32; n++)
                {
                    v1 -= ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
                    v0 -= ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
                    sum -= Delta;
                }
                Put(buf, i, v0, v1);
            }
            // The last decrypted byte is taken as the pad length. Data whose length is not a
            // multiple of 8 throws earlier, when a word is read past the end.
            return ByteHelper.SubBytes(buf, 0, buf.Length - buf[buf.Length - 1]);
        }

        private static uint[] Key(byte[] key)
        {
            return new[] { BitConverter.ToUInt32(key, 0), BitConverter.ToUInt32(key, 4), BitConverter.ToUInt32(key, 8), BitConverter.ToUInt32(key, 12) };
        }

        private static void Put(byte[] buf, int offset, uint v0, uint v1)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(v0), 0, buf, offset, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(v1), 0, buf, offset + 4, 4);
        }
    }
}
