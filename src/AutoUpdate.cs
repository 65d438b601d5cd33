/*
 * Updates the files beside the updater from the update service, then can launch the target
 * program. Start drives the steps in order: it sets the Config names, removes leftovers from
 * earlier runs and fetches the server's XML file list. It then picks outdated files, downloads
 * them as a zip and stops the target process. After deleting local files the server no longer
 * lists, it backs up the files to be replaced and swaps in the new ones, restoring the backup if
 * that fails. Config's static fields are the state shared between these methods. Progress goes
 * through OnLog, or to the console when nobody subscribes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using ObriVex.Net;
using System.Diagnostics;
using System.Text;
using Ionic.Zip;
using ObriVex.Utility.Security;
using ObriVex.Utility;

namespace ObriVex.UpdateClient
{
    public class AutoUpdate
    {
        /// <summary>
        /// Explicit accessors keep subscribers in this private delegate, which Log calls directly.
        /// </summary>
        private LogDeleg logDeleg;
        public delegate void LogDeleg(string log);

        public event LogDeleg OnLog
        {
            add { logDeleg += value; }
            remove { logDeleg -= value; }
        }

        /// <summary>
        /// Token and machineCode together form the command line passed by RunProcess().
        /// </summary>
        public string Token { get; set; }

        public string machineCode { get; set; }

        private void Log(string str)
        {
            if (logDeleg != null)
            {
                logDeleg(str);
            }
            else
            {
                Console.WriteLine(str);
            }
        }


        /// <summary>
        /// Zips only the listed files that still exist, at the archive root, as
        /// backup_&lt;version&gt;.zip in the current directory. With no version.txt the name is
        /// backup_.zip.
        /// </summary>
        private string BackupLocalFile(string filelist)
        {
            string[] arr = filelist.Split(',');

            var zip = new ZipFile();
            foreach (string file in arr)
            {
                if (File.Exists(file))
                    zip.AddFile(file, "");
            }

            string ver = Version();
            string filename = "backup_" + ver + ".zip";
            zip.Save(filename);
            zip.Dispose();

            return filename;
        }


        /// <summary>
        /// Returns a comma-joined list of files to download, "" when none, or null when parsing
        /// fails; Start treats null and "" differently. Each file node needs name and lastwritetime
        /// children. A repeated name makes Dictionary.Add throw, which gives null.
        /// </summary>
        private string GetNeedUpdateFileList(string xml)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNodeList fileNodeList = doc.DocumentElement.SelectNodes("//file");
                var fileWithTime = new Dictionary<string, DateTime>();
                foreach (XmlNode fileNode in fileNodeList)
                {
                    string filename = fileNode.SelectSingleNode(".//name").InnerText;
                    string dt = fileNode.SelectSingleNode(".//lastwritetime").InnerText;
                    fileWithTime.Add(filename, DateTime.Parse(dt));
                }

                var list = new StringBuilder();
                foreach (var kv in fileWithTime)
                {
                    // A file is chosen if it is missing, if its local write time is older than the
                    // server's, or if it is version.txt, which is always chosen when listed. E.g.
                    // a.dll missing, b.dll newer locally and version.txt give "a.dll,version.txt".
                    if (!File.Exists(kv.Key))
                        list.Append(kv.Key).Append(",");
                    else if (File.GetLastWriteTime(kv.Key).CompareTo(kv.Value) == -1)
                        list.Append(kv.Key).Append(",");
                    else if (kv.Key.Equals("version.txt"))
                        list.Append(kv.Key).Append(",");
                }
                // Drops the trailing comma left by the loop.
                if (list.Length != 0) list.Length -= 1;
                return list.ToString();
            }
            catch (Exception ex)
            {
                File.AppendAllText("error.log", ex.ToString() + "\r\n");
                Log(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Sends the target name and the local version text; Start looks for "no change" in the
        /// reply.
        /// </summary>
        public string GetRemoteFileList()
        {
            string ver = Version();
            IHttpForm httpForm = HttpFormFactory.DefaultHttpForm();
            HttpFormPostRawRequest httpFormPostRawRequest = new HttpFormPostRawRequest();
            httpFormPostRawRequest.Url = Config.UpdateService + "/versionlist";
            httpFormPostRawRequest.Data = "name=" + Config.GuardName + "&version=" + ver;

            HttpFormResponse rsp = httpForm.Post(httpFormPostRawRequest);
            return rsp.Response;
        }

        /// <summary>
        /// Returns the raw response bytes of the zip, or null when the request throws.
        /// </summary>
        private byte[] GetUpdateZip(string filelist)
        {
            try
            {
                IHttpForm httpForm = HttpFormFactory.DefaultHttpForm();
                HttpFormPostRawRequest httpFormPostRawRequest = new HttpFormPostRawRequest();
                httpFormPostRawRequest.Url = Config.UpdateService + "/update";
                httpFormPostRawRequest.Data = "name=" + Config.GuardName + "&filelist=" + filelist;
                HttpFormResponse rsp = httpForm.Post(httpFormPostRawRequest);
                return rsp.Bytes;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Kills every running process whose name matches an entry in Config.GuardProcess, without
        /// the .exe suffix. The first Kill that throws ends the loop and returns false, leaving
        /// later names untouched.
        /// </summary>
        private bool KillProcess()
        {
            try
            {

                var process = Config.GuardProcess;
                if (String.IsNullOrEmpty(process)) return false;


                string[] arr = process.Split(',');
                foreach (var name in arr)
                {
                    var pros = Process.GetProcessesByName(name);
                    foreach (var item in pros)
                    {
                        item.Kill();
                    }
                }





                return true;
            }
            catch (Exception ex)
            {
                File.AppendAllText("error.log", ex.ToString() + "\r\n");
                Log(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same as KillProcess but driven by Config.KillProcessName, which Start does not set. When
        /// that field is null or empty, it returns false without killing anything.
        /// </summary>
        private bool ClearProcess()
        {
            try
            {
                Log("开始清理进程");
                var process = Config.KillProcessName;
                if (String.IsNullOrEmpty(process)) return false;
                Log(process);

                string[] arr = process.Split(',');
                Log("进程数：" + arr.Length);
                foreach (var name in arr)
                {
                    var pros = Process.GetProcessesByName(name);
                    foreach (var item in pros)
                    {
                        item.Kill();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                File.AppendAllText("error.log", ex.ToString() + "\r\n");
                Log(ex.ToString());
                return false;
            }
        }

        public void RunProcess()
        {
            // The token and machine code are joined with a single space.
            RunProcess(Token + " " + machineCode);
        }

        /// <summary>
        /// Does nothing when Config.RunProcess is empty. Otherwise it tries each entry and then
        /// always ends this process with exit code 0, even if every start failed.
        /// </summary>
        public void RunProcess(string args)
        {
            //启动目标进程
            string processes = Config.RunProcess;
            if (!String.IsNullOrEmpty(processes))
            {
                string[] arr = processes.Split(',');
                string workDir = Application.StartupPath;
                foreach (var process in arr)
                {
                    try
                    {
                        // The extension is cut at the last dot to match process names; an entry
                        // without a dot makes Substring throw, which is logged for that entry
                        // only.
                        int idx = process.LastIndexOf('.');
                        var n = Process.GetProcessesByName(process.Substring(0, idx)).Length;
                        // A program already running is not started a second time.
                        if (n == 0)
                        {
                            Log("启动程序 " + process);
                            ProcessStartInfo psi = new ProcessStartInfo();
                            psi.WorkingDirectory = workDir;
                            psi.Arguments = args;
                            var processFile = Path.Combine(workDir, process);
                            psi.FileName = processFile;
                            Process.Start(psi);
                        }
                        else
                        {
                            Log(process + " 程序在运行");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                    }
                }
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Restores by extracting the backup zip through the same rename path as an update.
        /// </summary>
        private bool RenewBackupFile(string filename)
        {
            return UpdateFile(filename);
        }

        /// <summary>
        /// Picks the first .exe in the current directory whose path lacks the updater's name. It
        /// returns null when there is none, and the pick depends on Directory.GetFiles order.
        /// </summary>
        public string GetTargetName()
        {
            var files = Directory.GetFiles(".", "*.exe");
            string name = null;
            foreach (var f in files)
            {
                if (!f.Contains("ObriVex.UpdateClient"))
                {
                    name = Path.GetFileNameWithoutExtension(f);
                    break;
                }
            }
            return name;
        }

        /// <summary>
        /// Uses the same pick as GetTargetName but hashes the file and returns the MD5 as hex, or
        /// null if no executable is found.
        /// </summary>
        public string GetTargetFileMd5()
        {
            var files = Directory.GetFiles(".", "*.exe");
            string name = null;
            foreach (var f in files)
            {
                if (!f.Contains("ObriVex.UpdateClient"))
                {
                    name = f;
                    break;
                }
            }
            if (name == null) return null;
            byte[] bytes = File.ReadAllBytes(name);
            return ByteHelper.ToHexRaw(MD5Util.MD5Array(bytes));
        }

        public void Start(string targetName)
        {
            try
            {
                // Config.GuardName, GuardProcess and RunProcess all derive from this one name,
                // e.g. "App" gives GuardProcess "App" and RunProcess "App.exe".
                if (String.IsNullOrEmpty(targetName)) targetName = GetTargetName();

                Config.GuardName = targetName;
                Config.GuardProcess = targetName;
                Config.RunProcess = targetName + ".exe";

                ClearProcess();

                // Removes .bak files and the renamed updater left by the previous UpdateFile run.
                ClearBakFile();


                Log("获取服务端文件列表");
                string xml = GetRemoteFileList();
                if (string.IsNullOrEmpty(xml))
                {
                    Log("获取服务端文件清单失败，退出。");
                    return;
                }
                if (xml.Contains("no change"))
                {
                    Log("不需要更新");
                    return;
                }
                Log("计算本地需要更新的文件");
                string filelist = GetNeedUpdateFileList(xml);
                // Null means the XML could not be parsed and was already logged, so the update
                // stops quietly.
                if (filelist == null) return;
                if (filelist.Equals(""))
                {
                    Log("本地文件和服务器上的一致或修改时间大于服务器上的，不需要更新");
                    return;
                }

                Log("下载更新文件" );
                byte[] data = GetUpdateZip(filelist);
                if (data == null)
                {
                    Log("获取服务端更新文件压缩包失败，退出。");
                    return;
                }
                Log("开始关闭程序...");
                // A failed kill is only logged; the update continues.
                if (!KillProcess())
                {
                    Log("关闭程序失败");
                }
                Log("删除本地服务器上不存在的文件");
                // Runs before the backup, so files deleted here are not in the backup zip.
                RemoveLocalFile(xml);

                File.WriteAllBytes("update.zip", data);


                Log("备份本地需要更新的文件");
                // The backup is taken after the download and before any file is replaced, and it
                // holds only the files in filelist.
                string targetFile = BackupLocalFile(filelist);

                Log("开始更新文件...");
                var updated = UpdateFile("update.zip");
                if (!updated)
                {
                    Log("更新失败，恢复本地备份文件");
                    // If the restore also fails, both the backup and update.zip stay on disk.
                    if (!RenewBackupFile(targetFile))
                    {
                        Log("恢复失败，保留备份文件 " + targetFile);
                        return;
                    }
                }
                // Reached after a successful update or a successful restore; both zips are
                // removed.
                File.Delete(targetFile);
                File.Delete("update.zip");

                Log((updated ? "更新成功。" : "已恢复本地备份文件。") + "当前版本是 " + Version());
            }
            catch (Exception ex)
            {
                File.AppendAllText("error.log", ex.ToString() + "\r\n");
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// Deletes every .exe and .dll in the startup directory whose file name the server XML does
        /// not list, except the updater itself. The name match is exact and case-sensitive. A
        /// failure on one file is logged and the loop moves on.
        /// </summary>
        public void RemoveLocalFile(string xml)
        {
            string directory = Application.StartupPath; //获取程序的基目录。
            List<string> localFiles = new List<string>();
            localFiles.AddRange(Directory.GetFiles(directory, "*.exe"));
            localFiles.AddRange(Directory.GetFiles(directory, "*.dll"));
            Log("localFiles " + String.Join(",", localFiles.ToArray()));

            List<string> remoteFiles = new List<string>();

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNodeList fileNodeList = doc.DocumentElement.SelectNodes("//file");
            foreach (XmlNode fileNode in fileNodeList)
            {
                var filename = fileNode.SelectSingleNode(".//name").InnerText;
                remoteFiles.Add(filename);
            }

            Log("remoteFiles " + String.Join(",", remoteFiles.ToArray()));

            foreach (var item in localFiles)
            {
                try
                {
                    if (item.Contains("ObriVex.UpdateClient.exe"))
                        continue;
                    var name = Path.GetFileName(item);
                    if (!remoteFiles.Contains(name))
                    {
                        Log(item + " 服务器不存在,删除");
                        System.IO.File.Delete(item);
                    }
                    else
                        Log(item + " 服务器存在");
                }
                catch (Exception ex)
                {
                    File.AppendAllText("error.log", ex.ToString() + "\r\n");
                    Log(ex.ToString());
                }
            }
        }


        /// <summary>
        /// Kills the guarded process only when .bak files exist. It clears attributes such as
        /// read-only first so File.Delete can remove them. An exception stops the rest of the
        /// cleanup.
        /// </summary>
        public void ClearBakFile()
        {
            try
            {

                string directory = Application.StartupPath; //获取程序的基目录。

                var files = Directory.GetFiles(directory, "*.bak");
                Log("需要清理的.bak文件数：" + files.Length);
                if (files.Length > 0)
                    KillProcess();
                foreach (var item in files)
                {
                    File.SetAttributes(item, System.IO.FileAttributes.Normal);
                    File.Delete(item);
                }
                Log("删除文件完毕");


                if (System.IO.File.Exists("ObriVex.UpdateClient.exe.tmp"))
                {
                    System.IO.File.SetAttributes("ObriVex.UpdateClient.exe.tmp", FileAttributes.Normal);
                    File.Delete("ObriVex.UpdateClient.exe.tmp");
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// Extracts into tmpupdate, then moves each top-level extracted file into the current
        /// directory, renaming any existing copy to name.bak. An exception partway leaves the files
        /// replaced so far in place and returns false.
        /// </summary>
        private bool UpdateFile(string filename)
        {
            try
            {
                using (ZipFile zip = ZipFile.Read(filename))
                {
                    Directory.CreateDirectory("tmpupdate");
                    zip.ExtractAll("tmpupdate", ExtractExistingFileAction.OverwriteSilently);
                }

                // 先把自己改名
                var updateClient = Path.Combine("tmpupdate", "ObriVex.UpdateClient.exe");
                // When the archive carries a new updater, the running one is renamed to .exe.tmp
                // and the new one moved in before the loop. This keeps the loop from moving it
                // again; ClearBakFile later deletes the .tmp.
                if (System.IO.File.Exists(updateClient))
                {
                    System.IO.File.Move("ObriVex.UpdateClient.exe", "ObriVex.UpdateClient.exe.tmp");
                    System.IO.File.Move(updateClient, "ObriVex.UpdateClient.exe");
                }

                string[] files = Directory.GetFiles("tmpupdate");
                foreach (string item in files)
                {
                    string cItem = Path.GetFileName(item);
                    if (File.Exists(cItem))
                        File.Move(cItem, cItem + ".bak");
                    File.Move(item, cItem);
                    Log("更新:" + cItem);
                }
                // The recursive delete also removes any subfolders from the archive, which the
                // loop above never moves.
                System.IO.Directory.Delete("tmpupdate", true);

                return true;
            }
            catch (Exception ex)
            {
                File.AppendAllText("error.log", ex.ToString() + "\r\n");
                Log(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the whole text of version.txt, including any line break, or "" when the file is
        /// missing.
        /// </summary>
        private string Version()
        {
            if (!File.Exists("version.txt")) return "";
            return File.ReadAllText("version.txt");
        }
    }
}
