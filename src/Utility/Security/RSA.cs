/*
 * Creates a 1024-bit RSA pair as XML strings in two static fields. It decrypts Base64 text with a
 * given private key and reads the plaintext as UTF-8.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObriVex.Utility.Security
{
    // 1024 位 RSA，密钥为 XML 字符串，密文为 Base64（128 字节，172 个字符）
    public class RSA
    {
        public static string PublicKey;
        public static string PrivateKey;

        public static void CreateKeys()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                PublicKey = rsa.ToXmlString(false);
                PrivateKey = rsa.ToXmlString(true);
            }
        }

        public static string Decrypt(string privateKey, string base64Text)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                // The false argument selects PKCS#1 v1.5 padding, so the encrypting side must use
                // the same.
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(base64Text), false));
            }
        }
    }
}
