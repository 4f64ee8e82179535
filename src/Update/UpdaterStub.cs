using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;

namespace RalbeTra.Update
{
    /// <summary>
    /// 替换文件的那一步。必须以另一个文件名运行，否则会把自己锁住换不掉。
    ///
    /// 用法（由主程序安静启动）：
    ///   IxtaraUpdater.exe --ixtara-update --zip "路径" --dir "安装目录" --sha256 哈希
    ///                     --pid 主程序进程号 --exe 主程序路径
    /// </summary>
    internal static class UpdaterStub
    {
        /// <summary>
        /// 用户的设置都在这里面，替换掉它等于把用户的设置冲掉。
        /// </summary>
        private const string KeepConfig = "ralbetra.exe.config";

        /// <summary>
        /// Top-level folders whose contents are never overwritten, matched as path prefixes of
        /// entries in the package.
        /// </summary>
        private static readonly string[] KeepDirs = { "data", "updates" };

        public static int Run(string[] args)
        {
            // Missing flags come back as empty strings rather than null.
            string zip = Arg(args, "--zip"), dir = Arg(args, "--dir"), sha = Arg(args, "--sha256");
            string exe = Arg(args, "--exe");
            // An unparsable or missing --pid leaves 0, which skips the wait.
            int pid; int.TryParse(Arg(args, "--pid"), out pid);
            // Without --exe, the relaunch target defaults to ralbetra.exe in the install folder.
            if (string.IsNullOrEmpty(exe) && !string.IsNullOrEmpty(dir)) exe = Path.Combine(dir, "ralbetra.exe");

            try
            {
                // A hash that is not 64 characters is rejected here; its contents are compared
                // after the wait.
                if (string.IsNullOrEmpty(zip) || string.IsNullOrEmpty(dir) || sha.Length != 64)
                    throw new InvalidOperationException("更新参数不完整");
                if (!File.Exists(zip)) throw new FileNotFoundException("找不到更新包", zip);

                // 等主程序退出：文件被占着时替换会失败。超时就放弃，绝不硬来。
                WaitForExit(pid, 30000);

                // Checks the package against the hash from the command line before any installed
                // file is touched.
                string actual = Sha256(zip);
                if (!string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("更新包校验失败，已保留当前版本");

                Apply(zip, dir);

                // 启动新主程序单独包一层 try：Start 偶发失败不能说成“更新没有完成”
                // —— 那会让用户以为文件没换，其实已经是新版本了。
                try
                {
                    // A missing relaunch target is skipped without a message.
                    if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                    {
                        Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
                    }
                }
                catch (Exception sx)
                {
                    Log(dir, sx);
                    System.Windows.Forms.MessageBox.Show(
                        "文件已经换成新版本，但没有自动打开。请手动打开透明阅读。",
                        "透明阅读更新",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
                // Counts as success even when the relaunch failed, because the files were already
                // replaced.
                return 0;
            }
            catch (Exception ex)
            {
                // Reaching here means Apply either never ran or rolled back, so the message says
                // the current version is unchanged.
                Log(dir, ex);
                System.Windows.Forms.MessageBox.Show(
                    "更新没有完成，当前版本未改动。" + Environment.NewLine + ex.Message,
                    "透明阅读更新",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return 1;
            }
        }

        private static void WaitForExit(int pid, int timeoutMs)
        {
            // Without a process id there is nothing to wait for.
            if (pid <= 0) return;
            try
            {
                // GetProcessById throws ArgumentException when the process is already gone, which
                // counts as exited; a timeout throws on to Run and aborts before any file changes.
                using (Process p = Process.GetProcessById(pid))
                {
                    if (!p.WaitForExit(timeoutMs))
                        throw new TimeoutException("阅读器没有及时退出");
                }
            }
            catch (ArgumentException) { /* 已经不在运行，正合意 */ }
        }

        /// <summary>
        /// 解压到临时目录再逐个拷过去，跳过 KeepConfig / 升级器自身 / data / updates。
        /// 中途失败要把已经替换过的文件还原，绝不留下一半新一半旧。
        /// </summary>
        private static void Apply(string zip, string installDir)
        {
            // A fresh folder under the temp path per run, so leftovers from other runs never mix
            // in.
            string staging = Path.Combine(Path.GetTempPath(), "ixtara-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var replaced = new List<string>();
            try
            {
                ZipFile.ExtractToDirectory(zip, staging);

                foreach (string src in Directory.GetFiles(staging, "*", System.IO.SearchOption.AllDirectories))
                {
                    // Path relative to the staging folder: "<staging>\lib\a.dll" becomes
                    // "lib\a.dll".
                    string rel = src.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (Skip(rel)) continue;
                    string dst = Path.Combine(installDir, rel);
                    string dstDir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);

                    // 先挪走旧文件：Windows 上被占用的 exe 删不掉但能改名。
                    string oldName = dst + ".oldupdate";
                    // Clears a backup left by an earlier run so the rename below cannot collide
                    // with it.
                    if (File.Exists(oldName)) File.Delete(oldName);
                    if (File.Exists(dst)) File.Move(dst, oldName);

                    // Recorded before the copy so a failed copy is still rolled back; a file with
                    // no earlier version is simply deleted on rollback.
                    replaced.Add(dst);
                    File.Copy(src, dst, true);
                }

                // 全部成功才清掉旧文件
                foreach (string dst in replaced)
                {
                    string oldName = dst + ".oldupdate";
                    // Every new file is already in place, so a backup that cannot be deleted is
                    // left for the next update rather than rolling back.
                    try { if (File.Exists(oldName)) File.Delete(oldName); } catch { }
                }
            }
            catch
            {
                // 回滚：把挪开的旧文件放回去
                foreach (string dst in replaced)
                {
                    string oldName = dst + ".oldupdate";
                    try
                    {
                        // Deletes the new copy and renames the backup back; per-file errors are
                        // swallowed so the remaining files still get restored.
                        if (File.Exists(dst)) File.Delete(dst);
                        if (File.Exists(oldName)) File.Move(oldName, dst);
                    }
                    catch { }
                }
                // Rethrows so Run reports the failure after the rollback.
                throw;
            }
            finally
            {
                // Staging removal is best effort and never masks the result.
                try { Directory.Delete(staging, true); } catch { }
            }
        }

        private static bool Skip(string relative)
        {
            // Backslashes throughout, so "data/x.db" and "data\x.db" are both kept.
            string r = relative.Replace('/', '\\');
            // Only the config and the updater at the package root are kept; the same names inside
            // a subfolder are copied.
            if (string.Equals(r, KeepConfig, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(r, "IxtaraUpdater.exe", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string d in KeepDirs)
            {
                // Prefix plus separator, so a root file named "data" or a folder such as
                // "database" is still copied.
                if (r.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private static string Arg(string[] args, string name)
        {
            // Stops one before the end so a matched flag always has a value; a flag that is absent
            // or given last returns empty, and the first match wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return "";
        }

        private static void Log(string installDir, Exception ex)
        {
            try
            {
                // Falls back to the running program's own folder when --dir was missing.
                string dir = Path.Combine(string.IsNullOrEmpty(installDir) ? AppDomain.CurrentDomain.BaseDirectory : installDir, "data", "log");
                Directory.CreateDirectory(dir);
                // Appends a timestamp and the full exception text, stack trace included.
                File.AppendAllText(Path.Combine(dir, "update.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine);
            }
            catch { }
        }
    }
}
