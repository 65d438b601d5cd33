/*
 * Unit tests for the byte and crypto helpers. They cover TEA round trips over several lengths,
 * ECDH between two generated pairs, RSA with a fresh pair, gzip plus BinaryFormatter
 * decompression, and hex conversion.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using AndroidEntity;
using ObriVex.Utility;
using ObriVex.Utility.Security;
using Xunit;

namespace ObriVex.UpdateClient.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void TeaRoundTripsAnyLength()
        {
            var key = ByteHelper.HexToBytes("000102030405060708090A0B0C0D0E0F");
            // Lengths 0 and 8 need a full padding block, 5 a partial one, and 72 matches a public
            // blob. Seeding Random with the length keeps the data repeatable.
            foreach (var length in new[] { 0, 5, 8, 72 })
            {
                var data = new byte[length];
                new System.Random(length).NextBytes(data);
                var cipher = new TEA().Encrypt(data, key);
                Assert.Equal(0, cipher.Length % 8);
                Assert.Equal(data, new TEA().Decrypt(cipher, key));
            }
        }

        [Fact]
        public void EcdhDecryptsOnlyForTheOtherKeyPair()
        {
            // CreateKeys overwrites the static blobs, so each pair is copied out before the next
            // call. The third call leaves an unrelated pair in the fields.
            ECDHKey.CreateKeys();
            byte[] alicePub = ECDHKey.alicePubkeyBlob, alicePrivate = ECDHKey.alicePrivatekeyBlob;
            ECDHKey.CreateKeys();
            byte[] bobPub = ECDHKey.alicePubkeyBlob, bobPrivate = ECDHKey.alicePrivatekeyBlob;
            ECDHKey.CreateKeys();
            var data = Encoding.UTF8.GetBytes("machine and token");
            var cipher = ECDHKey.Encryption(data, bobPub, alicePrivate);

            Assert.Equal(72, alicePub.Length);
            // Bob decrypts with Alice's public blob and his own private blob, which reaches the
            // same shared key.
            Assert.Equal(data, ECDHKey.Decryption(cipher, alicePub, bobPrivate));
            byte[] other = null;
            // With an unrelated private key, decryption either throws on the padding or yields
            // other bytes, and both count as a pass.
            try
            {
                other = ECDHKey.Decryption(cipher, alicePub, ECDHKey.alicePrivatekeyBlob);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
            Assert.NotEqual(data, other);
        }

        [Fact]
        public void RsaDecryptsWhatItsPublicKeyEncrypted()
        {
            RSA.CreateKeys();
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
            {
                rsa.FromXmlString(RSA.PublicKey);
                var text = System.Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("0011AABB"), false));
                // A 1024-bit key gives 128 cipher bytes, and Base64 writes them as 43 groups of 4,
                // which is 172 characters.
                Assert.Equal(172, text.Length);
                Assert.Equal("0011AABB", RSA.Decrypt(RSA.PrivateKey, text));
            }
        }

        [Fact]
        public void DecompressGivesBackTheEntity()
        {
            var stream = new MemoryStream();
            using (var zip = new GZipStream(stream, CompressionMode.Compress))
            {
                new BinaryFormatter().Serialize(zip, new MachineEntity());
            }
            Assert.IsType<MachineEntity>(CompressedSerializer.Decompress<MachineEntity>(stream.ToArray()));
        }

        [Fact]
        public void HexConvertsBothWays()
        {
            Assert.Equal(new byte[] { 0x00, 0xA1, 0xFF }, ByteHelper.HexToBytes("00a1FF"));
            Assert.Equal("00A1FF", ByteHelper.ToHexRaw(new byte[] { 0x00, 0xA1, 0xFF }));
        }
    }
}
