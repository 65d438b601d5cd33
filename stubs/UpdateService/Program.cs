// 更新服务（UpdateService.svc）的替身，只在本机测试和试用：用 HttpListener 回答客户端发来的请求。
// versionlist 和 update 从 <发布目录>/<程序名> 给出文件清单和压缩包；Touch 给出本服务的 ECDH 公钥；
// 授权（Authorize2、Authorize2ByXP）一律拒绝，返回空内容。
// 用法：mono UpdateService.exe <发布目录> [前缀，默认 http://127.0.0.1:8129/UpdateService.svc/]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using ObriVex.Utility;
using ObriVex.Utility.Security;

namespace UpdateService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var release = args[0];
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8129/UpdateService.svc/";
            ECDHKey.CreateKeys();
            var touch = new TEA().Encrypt(ECDHKey.alicePubkeyBlob, new byte[16]);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("监听 " + prefix + " 公钥 " + ByteHelper.ToHexRaw(ECDHKey.alicePubkeyBlob));
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
                var operation = context.Request.Url.Segments.Last();
                Console.WriteLine(operation + " " + body);
                var answer = new byte[0];
                if (operation == "Touch")
                {
                    answer = touch;
                }
                else if (operation == "versionlist" || operation == "update")
                {
                    answer = Release(Path.Combine(release, form["name"]), operation, form);
                }
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private static byte[] Release(string folder, string operation, Dictionary<string, string> form)
        {
            if (!Directory.Exists(folder))
            {
                return new byte[0];
            }
            if (operation == "update")
            {
                using (var zip = new ZipFile())
                {
                    foreach (var name in form["filelist"].Split(','))
                    {
                        zip.AddFile(Path.Combine(folder, name), "");
                    }
                    var stream = new MemoryStream();
                    zip.Save(stream);
                    return stream.ToArray();
                }
            }
            var version = Path.Combine(folder, "version.txt");
            if (File.Exists(version) && File.ReadAllText(version) == form["version"])
            {
                return Encoding.UTF8.GetBytes("no change");
            }
            var files = new XElement("files", Directory.GetFiles(folder).Select(f => new XElement("file",
                new XElement("name", Path.GetFileName(f)),
                new XElement("lastwritetime", File.GetLastWriteTime(f).ToString("o")))));
            return Encoding.UTF8.GetBytes(files.ToString());
        }
    }
}
