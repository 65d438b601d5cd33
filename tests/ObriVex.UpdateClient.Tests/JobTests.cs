/*
 * Runs the updater end to end against the stub update service. ServiceFixture, shared by all tests
 * in JobTests, fills a release folder with a freshly compiled HangUpQ.exe, version 2 and two DLLs,
 * then starts the stub under mono on a free loopback port. Each test works in its own folder under
 * the fixture root, made the process working directory. Targets write "old" or "new" plus their
 * arguments to args.txt.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;
using ObriVex.Utility;
using Xunit;

namespace ObriVex.UpdateClient.Tests
{
    // 在空闲端口上启动 stubs/UpdateService，发布目录里是新版 HangUpQ
    public class ServiceFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Release;
        public readonly string Url;
        public readonly string PublicKey;
        private readonly Process service;

        public ServiceFixture()
        {
            Release = Directory.CreateDirectory(Path.Combine(Root, "release", "HangUpQ")).FullName;
            Compile(Path.Combine(Release, "HangUpQ.exe"), "new");
            File.WriteAllText(Path.Combine(Release, "version.txt"), "2");
            foreach (var dll in new[] { "DotNetZip.dll", "BouncyCastle.Cryptography.dll" })
            {
                File.Copy(Bin(dll), Path.Combine(Release, dll));
            }
            // Binding port 0 lets the system choose a free port, which is read and then released
            // for the stub to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/UpdateService.svc";
            listener.Stop();
            var args = Bin("UpdateService.exe") + " " + Path.Combine(Root, "release") + " " + Url + "/";
            service = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // The stub's first output line ends with its public key as hex. Reading that line also
            // waits until the stub is listening.
            PublicKey = service.StandardOutput.ReadLine().Split(' ').Last();
            Config.UpdateService = Url;
        }

        public static string Bin(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        public static void Compile(string path, string tag)
        {
            // The generated program writes the tag and its arguments, space-joined, to args.txt,
            // so tag "new" with token and machineCode gives "new token machineCode".
            var source = "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"args.txt\", \"" + tag + " \" + string.Join(\" \", a)); } }";
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path, GenerateExecutable = true }, source);
            Assert.Empty(result.Errors);
        }

        public void Dispose()
        {
            service.Kill();
            Directory.Delete(Root, true);
        }
    }

    public class JobTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fixture;

        public JobTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private string Folder(string name)
        {
            var folder = Directory.CreateDirectory(Path.Combine(fixture.Root, name)).FullName;
            // This changes the working directory for the whole test process, so the tests depend
            // on xUnit running tests of one class one at a time.
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        [Fact]
        public void UpdateReplacesFilesRemovesExtraAndStartsNewTarget()
        {
            var program = Folder("program");
            foreach (var file in new[] { "ObriVex.UpdateClient.exe", "DotNetZip.dll", "BouncyCastle.Cryptography.dll" })
            {
                File.Copy(ServiceFixture.Bin(file), file);
            }
            File.WriteAllText("ObriVex.UpdateClient.exe.config", "<configuration><appSettings><add key=\"UpdateService\" value=\"" + fixture.Url + "\" /></appSettings></configuration>");
            ServiceFixture.Compile(Path.Combine(program, "HangUpQ.exe"), "old");
            // Version 1 differs from the release's 2, so the stub answers versionlist with its
            // file list instead of "no change".
            File.SetLastWriteTime("HangUpQ.exe", new DateTime(2020, 1, 1));
            File.WriteAllText("version.txt", "1");
            // extra.dll is not in the release, so the update is expected to remove it.
            File.WriteAllText("extra.dll", "");

            var updater = Process.Start(new ProcessStartInfo("mono", "ObriVex.UpdateClient.exe token machineCode HangUpQ") { WorkingDirectory = program, UseShellExecute = false });
            Assert.True(updater.WaitForExit(60000));
            // Waits up to 100 × 200 ms = 20 s for the restarted target to write args.txt, since it
            // may still be starting when the updater exits.
            for (var i = 0; i < 100 && (!File.Exists("args.txt") || File.ReadAllText("args.txt") == ""); i++)
            {
                Thread.Sleep(200);
            }

            Assert.Equal("new token machineCode", File.ReadAllText("args.txt"));
            foreach (var file in Directory.GetFiles(fixture.Release))
            {
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.GetFileName(file)));
            }
            Assert.False(File.Exists("extra.dll"));
            Assert.Empty(Directory.GetFiles(".", "*.zip"));
            Assert.False(Directory.Exists("tmpupdate"));
        }

        /// <summary>
        /// For HangUpQ the release's version.txt also says 2, and for an unknown program the stub
        /// finds no folder and replies empty. Either way the expected log line must appear and only
        /// the untouched version.txt may remain.
        /// </summary>
        [Theory]
        [InlineData("HangUpQ", "不需要更新")]
        [InlineData("NoSuchProgram", "获取服务端文件清单失败，退出。")]
        public void StartChangesNothingWithoutAnUpdate(string target, string line)
        {
            Folder(target);
            File.WriteAllText("version.txt", "2");
            var log = new List<string>();
            var update = new AutoUpdate();
            update.OnLog += log.Add;

            update.Start(target);

            Assert.Contains(line, log);
            Assert.Equal(new[] { "version.txt" }, Directory.GetFileSystemEntries(".").Select(Path.GetFileName));
            Assert.Equal("2", File.ReadAllText("version.txt"));
        }

        [Fact]
        public void LicenceCallsReachTheServiceWhichRefuses()
        {
            // Touch must give back the same public key blob the fixture read from the stub's first
            // output line.
            Assert.Equal(fixture.PublicKey, ByteHelper.ToHexRaw(AuthorizeUtil.Touch()));
            // The stub answers this call with an empty body, and the test expects null plus the
            // empty-reply error.
            Assert.Null(AuthorizeUtil.AuthorizeByXP("0102030405060708", "00CF3BA3E3CC6CC2887CA4115725F521", "HangUpQ"));
            Assert.Equal("服务端返回为空。", AuthorizeUtil.Error);
        }

        [Fact]
        public void ClearBakFileRemovesTheUpdaterLeftBySelfUpdate()
        {
            Folder("selfupdate");
            File.WriteAllText("ObriVex.UpdateClient.exe.tmp", "");

            new AutoUpdate().ClearBakFile();

            Assert.False(File.Exists("ObriVex.UpdateClient.exe.tmp"));
        }

        [Fact]
        public void TargetIsTheExeBesideTheUpdater()
        {
            Folder("target");
            File.WriteAllText("ObriVex.UpdateClient.exe", "updater");
            File.WriteAllText("HangUpQ.exe", "target");
            var update = new AutoUpdate();

            // With only the updater and one other exe in the folder, the target is expected to be
            // that exe's name without its extension.
            Assert.Equal("HangUpQ", update.GetTargetName());
            Assert.Equal("42AEFBAE01D2DFD981F7DA7D823D689E", update.GetTargetFileMd5());
        }
    }
}
