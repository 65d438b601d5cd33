/*
 * Generates P-256 key pairs into two shared static blobs and encrypts or decrypts with an AES key
 * agreed by ECDH against a peer's public blob. CreateKeys must run before the blobs are read, and
 * each call replaces both. Either side derives the same key from its own private blob and the
 * other's public blob.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace ObriVex.Utility.Security
{
    // P-256 ECDH。公钥 blob：8 字节头（"ECK1"，32）+ X + Y，共 72 字节；私钥 blob：头（"ECK2"，32）+ X + Y + D。
    // 双方由共享密钥的 SHA256 得到 AES 密钥，密文 = IV + AES-CBC 密文
    public class ECDHKey
    {
        private static readonly ECDomainParameters Domain = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));

        public static byte[] alicePrivatekeyBlob;
        public static byte[] alicePubkeyBlob;

        public static void CreateKeys()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            var q = ((ECPublicKeyParameters)pair.Public).Q;
            // Both coordinates and the private scalar are left-padded to exactly 32 bytes, which
            // keeps the blob offsets read in SharedKey fixed.
            var x = BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger());
            var y = BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger());
            var d = BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)pair.Private).D);
            alicePubkeyBlob = Blob(0x314B4345, x, y);
            alicePrivatekeyBlob = Blob(0x324B4345, x, y, d);
        }

        public static byte[] Encryption(byte[] data, byte[] otherPublicBlob, byte[] ownPrivateBlob)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SharedKey(otherPublicBlob, ownPrivateBlob);
                using (var encryptor = aes.CreateEncryptor())
                {
                    // Aes.Create makes a random IV. It is prepended to the output so Decryption
                    // can take it from the first 16 bytes.
                    return ByteHelper.Join(aes.IV, encryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
        }

        public static byte[] Decryption(byte[] data, byte[] otherPublicBlob, byte[] ownPrivateBlob)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SharedKey(otherPublicBlob, ownPrivateBlob);
                aes.IV = ByteHelper.SubBytes(data, 0, 16);
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }

        private static byte[] SharedKey(byte[] otherPublicBlob, byte[] ownPrivateBlob)
        {
            // X is read at offset 8 and Y at 40, after the 8-byte header. D sits at 72 in a
            // private blob, after the header, X and Y.
            var point = Domain.Curve.CreatePoint(new BigInteger(1, otherPublicBlob, 8, 32), new BigInteger(1, otherPublicBlob, 40, 32));
            var agreement = new ECDHBasicAgreement();
            agreement.Init(new ECPrivateKeyParameters(new BigInteger(1, ownPrivateBlob, 72, 32), Domain));
            var secret = agreement.CalculateAgreement(new ECPublicKeyParameters(point, Domain));
            using (var sha = SHA256.Create())
            {
                // The agreed value is padded to 32 bytes before hashing, which yields a 32-byte
                // AES-256 key.
                return sha.ComputeHash(BigIntegers.AsUnsignedByteArray(32, secret));
            }
        }

        private static byte[] Blob(uint magic, params byte[][] parts)
        {
            var bb = new ByteBuffer();
            // BitConverter writes both header words in the machine's byte order.
            bb.Put(BitConverter.GetBytes(magic));
            bb.Put(BitConverter.GetBytes(32));
            foreach (var part in parts)
            {
                bb.Put(part);
            }
            return bb.ToByteArray();
        }
    }
}
