/*
 * Licenses this machine against the update service using two exchanges: ECDH-style via Touch and
 * Authorize, and token-keyed via AuthorizeByXP. Authorize needs Touch to fetch the server key
 * first. It then encrypts the machine and token bytes with fresh client keys and posts them as
 * hex. It decrypts the reply, keeps its first 72 bytes as the next server key and decompresses the
 * rest into a MachineEntity. AuthorizeByXP encrypts with the TEA object keyed by the token bytes,
 * and the reply carries an RSA-wrapped key for its payload. GetOSVersion maps
 * Environment.OSVersion to a display name.
 */
using System;
using System.Linq;
using System.Text;
using ObriVex.Net;
using System.Diagnostics;
using ObriVex.Utility.Security;
using ObriVex.Utility;
using AndroidEntity;

namespace ObriVex.UpdateClient
{
    public class AuthorizeUtil
    {
        static TEA tea = new TEA();
        /// <summary>
        /// These three key buffers are static, so every caller shares them and each Authorize call
        /// replaces all of them.
        /// </summary>
        private static byte[] bufPrivateKey = null;
        private static byte[] bufPublickey = null;
        private static byte[] bufServerPublickey = null;
        /// <summary>
        /// Only AuthorizeByXP writes this message; Authorize leaves it untouched, even when it
        /// returns null.
        /// </summary>
        public static string Error = "";

        /// <summary>
        /// Returns null on any exception, but a failed timing, empty-reply or decode check ends the
        /// process with exit code 1 instead.
        /// </summary>
        public static MachineEntity Authorize(string machine, string token)
        {
            try
            {
                var mBuf = ByteHelper.HexToBytes(machine);
                var tBuf = ByteHelper.HexToBytes(token);
                // Machine bytes come first and token bytes second, e.g. 16 + 16 hex-decoded bytes
                // give a 32-byte buffer.
                var buf = ByteHelper.Join(mBuf, tBuf); //双方约定好的的key
                var watch = new Stopwatch();
                watch.Start();

                // Touch runs before the client keys are created, so its time counts against the
                // 4000 ms and 4500 ms limits below.
                bufServerPublickey = AuthorizeUtil.Touch();  //服务器公钥
                ECDHKey.CreateKeys(); //客户端生成私钥和公钥
                bufPrivateKey = ECDHKey.alicePrivatekeyBlob;
                bufPublickey = ECDHKey.alicePubkeyBlob;

                // Plaintext is machine+token followed by the client public key blob.
                var bb = new ByteBuffer();
                bb.Put(buf);
                bb.Put(bufPublickey);
                // Encrypted with the server public key and the client private key, so the server
                // needs the client public key appended next to decrypt it.
                var buf1 = ECDHKey.Encryption(bb.ToByteArray(), bufServerPublickey, ECDHKey.alicePrivatekeyBlob);

                bb = new ByteBuffer();
                bb.Put(buf1);
                bb.Put(ECDHKey.alicePubkeyBlob);

                // The request body is the hex form of ciphertext plus client public key blob.
                string postRaw = ByteHelper.ToHexRaw(bb.ToByteArray());
                IHttpForm httpForm = HttpFormFactory.DefaultHttpForm();
                var httpFormPostRawRequest = new HttpFormPostRawRequest();
                httpFormPostRawRequest.Url = Config.UpdateService + "/Authorize2"; ;
                httpFormPostRawRequest.Data = postRaw;

                HttpFormResponse rsp = httpForm.Post(httpFormPostRawRequest);
                // The stopwatch has run since before Touch, so the limit covers both network round
                // trips. A run taking 4200 ms exits here.
                if (watch.ElapsedMilliseconds > 4000)
                {
                    Environment.Exit(1);
                    return null;
                }
                if (rsp.Bytes == null || rsp.Bytes.Length == 0)
                {
                    Environment.Exit(1);
                    return null;
                }
                if (watch.ElapsedMilliseconds > 4500)
                {
                    Environment.Exit(1);
                    return null;
                }

                // Decryption uses the Touch key, not the key this reply carries.
                var buff = ECDHKey.Decryption(rsp.Bytes, bufServerPublickey, ECDHKey.alicePrivatekeyBlob);

                if (buff == null || buff.Length == 0)
                {
                    Environment.Exit(1);
                    return null;
                }

                // The first 72 bytes become the server key for later use. Anything shorter throws
                // inside SubBytes and lands in the catch, which returns null.
                bufServerPublickey = ByteHelper.SubBytes(buff, 0, 72);
                var buffer = ByteHelper.SubBytes(buff, 72, buff.Length - 72);
                // The payload is decompressed twice: once to raw bytes, then again into a
                // MachineEntity.
                var data = CompressedSerializer.Decompress(buffer);

                if (data == null || data.Length == 0)
                {
                    Environment.Exit(1);
                    return null;
                }

                var m = CompressedSerializer.Decompress<MachineEntity>(data);
                if (m == null)
                {
                    Environment.Exit(1);
                    return null;
                }
                return m;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Returns null on every failure and sets Error for all but the early timing check. The
        /// process never exits here.
        /// </summary>
        public static MachineEntity AuthorizeByXP(string machine, string token, string softid)
        {
            try
            {
                var watch = new Stopwatch();
                watch.Start();
                // Fresh RSA keys each call; their public key travels in the request and their
                // private key opens the reply.
                RSA.CreateKeys();
            
                var tBuf = ByteHelper.HexToBytes(token);  //卡密
                var mBuf = ByteHelper.HexToBytes(machine);  //机器码

                var softidBuf = Encoding.UTF8.GetBytes(softid);
                // Layout is machine, token, softid as UTF-8, then the RSA public key string as
                // UTF-8.
                var bb = new ByteBuffer();
                bb.Put(mBuf);
                bb.Put(tBuf);
                bb.Put(softidBuf);
                bb.Put(Encoding.UTF8.GetBytes(RSA.PublicKey));
                TEA tea = new TEA();
                // The token bytes are both the TEA key and, below, the clear trailer.
                var buf12 = tea.Encrypt(bb.ToByteArray(), tBuf); //卡密作为密钥

                // The token is appended unencrypted after the ciphertext so the server can find
                // which token to decrypt with.
                var buf2 = ByteHelper.Join(buf12, tBuf);  //加上卡密。（服务器端可以知道使用哪个卡密来解密buf2）
                string post = ByteHelper.ToHexRaw(buf2);
                IHttpForm httpForm = HttpFormFactory.DefaultHttpForm();
                var httpFormPostRawRequest = new HttpFormPostRawRequest();
                httpFormPostRawRequest.Url = Config.UpdateService + "/Authorize2ByXP";
                httpFormPostRawRequest.Data = post;
                // Checked before posting; a slow RSA key setup returns null without setting Error.
                if (watch.ElapsedMilliseconds > 2000)
                {
                    return null;
                }
                HttpFormResponse rsp = httpForm.Post(httpFormPostRawRequest);//把机器码和客户端RSA公钥发给服务器

                if (rsp.Bytes == null || rsp.Bytes.Length == 0)
                {
                    Error = "服务端返回为空。";
                    return null;
                }

                // A one-byte reply is a server status, not data; only a value of 1 sets a message,
                // and any other byte returns null silently.
                if (rsp.Bytes.Length == 1)
                {
                    if (rsp.Bytes[0] == 1)
                    {
                        Error = "请等待15秒后再登录，如果还登录不进去卡密就已经泄漏被盗用";
                    }
                    return null;
                }

                
                // The last 172 bytes are UTF-8 text for RSA.Decrypt. For a 500-byte reply, bytes
                // 328–499 are this text and bytes 0–327 the TEA ciphertext.
                var buf22 = Encoding.UTF8.GetString(ByteHelper.SubBytes(rsp.Bytes, rsp.Bytes.Length - 172, 172));

                // The decrypted result is a hex string that becomes the TEA key for the payload.
                var buf21 = RSA.Decrypt(RSA.PrivateKey, buf22);

                var buf11 = ByteHelper.SubBytes(rsp.Bytes, 0, rsp.Bytes.Length - 172);
                var buf1 = tea.Decrypt(buf11, ByteHelper.HexToBytes(buf21));
                // Same two-stage decompression as Authorize: bytes first, then the entity.
                var data = CompressedSerializer.Decompress(buf1);
                MachineEntity m = CompressedSerializer.Decompress<MachineEntity>(data);
                if (m == null)
                {
                    Error = "返回数据解密失败。";
                    return null;
                }
                return m;
            }
            catch (Exception ex)
            {
                Error = "客户端未知错误。" + ex.ToString();
                return null;
            }
        }


        /// <summary>
        /// Posts an empty request to /Touch and decrypts the reply with a fixed 16-byte key to get
        /// the server public key that Authorize uses.
        /// </summary>
        public static byte[] Touch()
        {
            IHttpForm httpForm = HttpFormFactory.DefaultHttpForm();
            HttpFormPostRawRequest httpFormPostRawRequest;
            httpFormPostRawRequest = new HttpFormPostRawRequest();
            httpFormPostRawRequest.Url = Config.UpdateService + "/Touch";
            HttpFormResponse rsp = httpForm.Post(httpFormPostRawRequest);
            TEA t = new TEA();
            return t.Decrypt(rsp.Bytes, new byte[16]);
        }

        /// <summary>
        /// Returns an empty string for any platform or version not listed, e.g. a Win32NT system
        /// with Major 6 and Minor 2 falls through every case.
        /// </summary>
        public static string GetOSVersion()
        {
            OperatingSystem osVersion = System.Environment.OSVersion;
            switch (osVersion.Platform)
            {
                //Win32指示操作系统是基于Windows95/98 Me
                //Win32NT指示基于Windows NT的操作系统
                //Win32S指示操作系统是Win32s
                //WinCE指示操作系统是WindowsCE 
                //Unix指示操作系统是UNIX 
                case PlatformID.Win32Windows:
                    // On the Win32Windows platform the minor number alone picks the name: 0, 10 or
                    // 90.
                    switch (osVersion.Version.Minor)
                    {
                        case 0:
                            return "Windows 95";
                        case 10:
                            if (osVersion.Version.Revision.ToString() == "2222A ") return "Windows 98 第二版";
                            else return "Windows 98";
                        case 90:
                            return "Windows Me";
                    }
                    break;
                // NT names are chosen by Major and then Minor, e.g. 5.1 gives "Windows XP" and 6.1
                // gives "Windows 7".
                case PlatformID.Win32NT:
                    switch (osVersion.Version.Major)
                    {
                        case 3:
                            return "Windows NT 3.51";
                        case 4:
                            return "Windows NT 4.0";
                        case 5:
                            switch (osVersion.Version.Minor)
                            {
                                case 0:
                                    return "Windows 2000";
                                case 1:
                                    return "Windows XP";
                                case 2:
                                    return "Windows 2003";
                            }
                            break;
                        case 6:
                            switch (osVersion.Version.Minor)
                            {
                                case 0:
                                    return "Windows Vista";
                                case 1:
                                    return "Windows 7";
                            }
                            break;
                    }
                    break;
            }
            return "";
        }
    }
}
