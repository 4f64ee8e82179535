/*
 * Talks to the update service: reads the API base from the store, asks whether a newer version
 * exists, validates the reply and downloads the package. Check returns an offer only when its
 * version is newer, its URL passes IsSafeUrl and its hash is 64 lowercase hex digits. Download
 * then streams the package to a .part file and renames it only after its SHA-256 matches, so a
 * finished file always holds a verified package. The skipped version lives in the store under a
 * fixed section so callers can avoid asking twice about one version.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RalbeTra.Storage;

namespace RalbeTra.Update
{
    /// <summary>一次检查的结果。</summary>
    public sealed class UpdateOffer
    {
        public string Version = "";
        public bool Force;
        public string Notes = "";
        public string Url = "";
        public string Sha256 = "";
        /// <summary>
        /// Byte count announced by the service; Download uses it only when the response lacks
        /// Content-Length, and 0 means unknown.
        /// </summary>
        public long Size;
    }

    /// <summary>
    /// 更新检查与下载。
    ///
    /// 只认 HTTP/HTTPS 地址，而且域名必须是我们自己的 —— 服务端返回什么我们就下什么，
    /// 若连域名都不校验，服务端一旦被拿下就是远程代码执行。
    ///
    /// 用户点了“以后再说”就记下版本号，同一版本不再弹；
    /// 下一个版本会重新提醒。强制更新（force）不受跳过影响。
    /// </summary>
    public sealed class UpdateClient
    {
        /// <summary>跳过的版本号存在这个键里。</summary>
        public const string SkippedVersionKey = "SkippedVersion";
        /// <summary>
        /// Section for update keys; the API base itself is read from a different section.
        /// </summary>
        private const string Section = "Ixtara.Update";

        private readonly SqliteStore _store;
        private readonly HttpClient _http;

        public UpdateClient(SqliteStore store)
        {
            _store = store;
            // One HttpClient per UpdateClient with an 8-second timeout; gzip or deflate responses
            // are decoded transparently.
            _http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            }) { Timeout = TimeSpan.FromSeconds(8) };
        }

        public string ApiBase
        {
            get
            {
                // An empty or blank stored value falls back to the built-in host.
                string b = _store.GetKey("Ixtara.Account", "ApiBase", "");
                if (string.IsNullOrWhiteSpace(b)) b = "https://reader-service.example";
                return b.Trim().TrimEnd('/');
            }
        }

        /// <summary>更新服务可以关掉（写 off）；关掉就什么都不问。</summary>
        public bool Enabled
        {
            get
            {
                string b = ApiBase;
                // ApiBase never returns empty, so in practice only the stored word "off", in any
                // case, disables checks.
                return !string.IsNullOrEmpty(b) && !string.Equals(b, "off", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>用户点了“以后再说”的那个版本号；没有就空。</summary>
        public string SkippedVersion
        {
            get { return _store.GetKey(Section, SkippedVersionKey, ""); }
        }

        public void Skip(string version)
        {
            // Null is stored as an empty string, which matches no offered version.
            _store.SetKey(Section, SkippedVersionKey, version ?? "");
        }

        /// <summary>向服务端问一次。没有更新返回 null；强制更新返回 offer。</summary>
        public UpdateOffer Check()
        {
            if (!Enabled) return null;
            string url = ApiBase + "/v1/update?version=" + Uri.EscapeDataString(AppVersion.Current);
            // A non-success status means no update, while network failures and malformed JSON
            // throw to the caller.
            HttpResponseMessage resp = _http.GetAsync(url).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            string json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            JObject jo = JObject.Parse(json);

            // A missing update field, or any value other than 1, means no offer.
            if ((int?)jo["update"] != 1) return null;

            // Strings are trimmed and the hash lowercased so the hex check below also accepts
            // upper-case hashes; a missing size becomes 0.
            var offer = new UpdateOffer
            {
                Version = ((string)jo["version"] ?? "").Trim(),
                Force = (int?)jo["force"] == 1,
                Notes = (string)jo["notes"] ?? "",
                Url = ((string)jo["url"] ?? "").Trim(),
                Sha256 = ((string)jo["sha256"] ?? "").Trim().ToLowerInvariant(),
                Size = (long?)jo["size"] ?? 0
            };

            // 服务端说可更新，但版本并不更新（服务端数据和客户端版本对不上）：当没更新
            if (AppVersion.Compare(offer.Version, AppVersion.Current) <= 0) return null;
            // The download host must match the API base host or the built-in domain.
            if (!IsSafeUrl(offer.Url, ApiBase)) return null;
            // Exactly 64 lowercase hex characters, the length of a SHA-256 digest; anything else
            // drops the offer.
            if (!Regex.IsMatch(offer.Sha256, "^[0-9a-f]{64}$")) return null;
            return offer;
        }

        /// <summary>下载地址只能是 HTTP/HTTPS、而且在我们自己的域名下。</summary>
        public static bool IsSafeUrl(string url, string apiBase)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (!string.Equals(u.Scheme, "https") && !string.Equals(u.Scheme, "http")) return false;
            Uri host;
            if (!Uri.TryCreate(apiBase, UriKind.Absolute, out host)) return false;
            // Hosts are compared case-insensitively; ports are not compared.
            if (string.Equals(u.Host, host.Host, StringComparison.OrdinalIgnoreCase)) return true;
            // Otherwise accepts the built-in domain or any subdomain of it; the leading dot
            // rejects a host such as "xreader-service.example" that merely ends in the same
            // letters.
            return string.Equals(u.Host, "reader-service.example", StringComparison.OrdinalIgnoreCase)
                || u.Host.EndsWith(".reader-service.example", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 下载更新包到 data\updates\ 并校验 SHA256。
        /// 校验失败抛 InvalidOperationException，调用方负责把话说出来。
        /// </summary>
        public string Download(UpdateOffer offer, Action<long, long> progress)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "updates");
            Directory.CreateDirectory(dir);
            // The file name carries the offered version, so a second download of the same version
            // replaces the first.
            string path = Path.Combine(dir, "ixtara-" + offer.Version + ".zip");
            string tmp = path + ".part";

            // ResponseHeadersRead returns once headers arrive, letting the body stream in 80 KB
            // chunks instead of being buffered.
            HttpResponseMessage resp = _http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            try
            {
                resp.EnsureSuccessStatusCode();
                // Prefers Content-Length, then the offered size, which may be 0; the progress
                // callback receives this total unchanged.
                long total = resp.Content.Headers.ContentLength ?? offer.Size;
                using (Stream input = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (FileStream output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    long got = 0;
                    int n;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        output.Write(buf, 0, n);
                        got += n;
                        // Progress is reported on the calling thread after every chunk, with the
                        // running byte count.
                        if (progress != null) progress(got, total);
                    }
                }
            }
            finally { resp.Dispose(); }

            // On a mismatch the partial file is removed and the exception is left for the caller
            // to show.
            if (!string.Equals(Hash(tmp), offer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tmp); } catch { }
                throw new InvalidOperationException("更新包校验失败");
            }
            // File.Move fails if the target exists, so an older copy of the same version is
            // deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return path;
        }

        private static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                // "x2" gives two lowercase hex digits per byte, so 32 bytes produce the
                // 64-character form that Check validates.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
