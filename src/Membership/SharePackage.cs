/*
 * Builds a shareable zip that carries the sharer's invite code. Build downloads the package from a
 * URL into a temporary work folder, extracts it, rewrites the InviteCode value in the config file
 * through ReplaceInviteCode and zips the result to the output path, deleting the work folder in
 * every case. DirOf and PathOf decide where the zip lives, from a --data-dir argument or the
 * application folder. The membership window checks PathOf for an existing file, calls Build when
 * there is none, and then OpenFolder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace RalbeTra.Membership
{
    /// <summary>
    /// 一键推广包：把安装包的 exe.config 里的 InviteCode 换成「分享者自己的邀请码」，
    /// 重新打成 zip，朋友安装后注册时自动带邀请码。
    ///
    /// 设计取舍：
    /// - 每次从下载地址取最新包 → 永远是最新客户端。
    /// - 只改 InviteCode 一项，其余配置原样保留。
    /// </summary>
    public static class SharePackage
    {
        /// <summary>
        /// Output zip name inside the share folder; the window also shows it in its hint text.
        /// </summary>
        public const string FileName = "智捷阅读.zip";     // 按期望输出文件名
        /// <summary>
        /// Config file searched for inside the extracted package.
        /// </summary>
        public const string ConfigName = "ralbetra.exe.config";
        private const string InviteKey = "InviteCode";
        public const string InviteLineTemplate = "<add key=\"InviteCode\" value=\"{0}\" />";

        /// <summary>分享包所在目录：优先 --data-dir，否则客户端目录。</summary>
        public static string DirOf(MembershipClient client)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Stops one short of the end so args[i + 1] always exists; a trailing --data-dir
                // with no value is ignored, and the first match wins.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "--data-dir", StringComparison.OrdinalIgnoreCase))
                    {
                        baseDir = args[i + 1]; break;
                    }
                }
            }
            catch { }
            // The zip always sits in a share subfolder of the chosen base directory.
            return Path.Combine(baseDir, "share");
        }

        public static string PathOf(MembershipClient client)
        {
            return Path.Combine(DirOf(client), FileName);
        }

        /// <summary>
        /// 生成推广包：下载安装包 → 解开 → 改 config → 打成 zip（覆盖旧的）。返回写入的邀请码。
        /// </summary>
        public static string Build(string inviteUrl, string inviteCode, string outPath,
                                   string packageUrl)
        {
            // Both inputs are checked before anything touches the disk.
            if (string.IsNullOrWhiteSpace(inviteCode))
                throw new InvalidOperationException("邀请码为空，无法生成推广包");
            if (string.IsNullOrWhiteSpace(packageUrl))
                throw new InvalidOperationException("安装包地址尚未配置");

            string dir = Path.GetDirectoryName(outPath);
            Directory.CreateDirectory(dir);

            // 临时工作区（每次清空重建）
            string work = Path.Combine(dir, "_tmp_build");
            // A work folder left over from an earlier run is removed, because ExtractToDirectory
            // throws when a target file already exists.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            try
            {
                string official = Path.Combine(work, "official.zip");
                Download(packageUrl, official);

                string unpacked = Path.Combine(work, "unpacked");
                Directory.CreateDirectory(unpacked);
                try
                {
                    ZipFile.ExtractToDirectory(official, unpacked);
                }
                catch (InvalidDataException ex)
                {
                    // A corrupt download is reported as a damaged package rather than as a raw zip
                    // format error.
                    throw new InvalidOperationException("下载的安装包已损坏：" + ex.Message);
                }

                string configPath = FindConfig(unpacked);
                if (configPath == null)
                    throw new InvalidOperationException("安装包里找不到 " + ConfigName);

                // Reads the config as UTF-8. A null result means no InviteCode entry was found.
                string newText = ReplaceInviteCode(File.ReadAllText(configPath, Encoding.UTF8),
                                                   inviteCode);
                if (newText == null)
                    throw new InvalidOperationException("安装包的 " + ConfigName
                                                        + " 里找不到 InviteCode 那一行");
                // Writes UTF-8 without a byte order mark.
                File.WriteAllText(configPath, newText, new UTF8Encoding(false));

                // The old zip is deleted first because CreateFromDirectory throws if the
                // destination exists.
                if (File.Exists(outPath)) File.Delete(outPath);
                // Passing false keeps the extracted folder's contents at the zip root, without an
                // extra top-level folder.
                ZipFile.CreateFromDirectory(unpacked, outPath,
                                            CompressionLevel.Optimal, false);
                return inviteCode;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result or the original
                // exception.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }

        private static void Download(string url, string toPath)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                // Blocks the caller until the whole body arrives or the 10-minute timeout passes.
                byte[] data = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                if (data == null || data.Length == 0)
                    throw new InvalidOperationException("下载到的安装包是空的");
                File.WriteAllBytes(toPath, data);
            }
        }

        /// <summary>zip 解压后可能多一层目录（看打包方式），递归找 config。</summary>
        private static string FindConfig(string root)
        {
            // The package root is checked first. Otherwise the first file of that name found
            // anywhere below it is used, in the order GetFiles returns.
            string direct = Path.Combine(root, ConfigName);
            if (File.Exists(direct)) return direct;

            string[] found = Directory.GetFiles(root, ConfigName, SearchOption.AllDirectories);
            foreach (string f in found) return f;  // 取第一个
            return null;
        }

        /// <summary>
        /// 把 app.config 里 key="InviteCode" 那行的 value 换掉，其余原样保留。
        /// 返回 null = 找不到那一行。
        /// </summary>
        public static string ReplaceInviteCode(string configText, string inviteCode)
        {
            // Null or empty text returns null, which Build reports as a missing entry.
            if (string.IsNullOrEmpty(configText)) return null;
            // Group 1 captures everything up to and including value=", the value runs to the next
            // quote, and group 2 keeps the closing quote and tag end. For example,
            // key="InviteCode" value="OLD" with code NEW becomes value="NEW". The key must come
            // before value, and matching ignores case.
            var re = new Regex(
                "(<add\\s+key=\"" + Regex.Escape(InviteKey) + "\"\\s+value=\")[^\"]*(\"\\s*/?>)",
                RegexOptions.IgnoreCase);
            // Checking for a match first separates "no entry" from a replacement that leaves the
            // text unchanged.
            if (!re.IsMatch(configText)) return null;
            // The count of 1 replaces only the first matching entry.
            return re.Replace(configText,
                              m => m.Groups[1].Value + inviteCode + m.Groups[2].Value, 1);
        }

        /// <summary>在资源管理器里打开分享包所在目录（尽力而为）。</summary>
        public static void OpenFolder(string filePath)
        {
            try
            {
                string dir = Path.GetDirectoryName(filePath);
                // The /select switch opens the folder with the zip highlighted. The Process handle
                // is disposed immediately and nothing waits for Explorer.
                if (Directory.Exists(dir))
                    Process.Start(new ProcessStartInfo {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + filePath + "\"",
                        UseShellExecute = true
                    })?.Dispose();
            }
            catch { /* 打不开文件夹就算了，不影响已生成的包 */ }
        }
    }
}
