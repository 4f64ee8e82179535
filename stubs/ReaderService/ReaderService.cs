// Stand-in for the maker's reader service, bound to 127.0.0.1 on a given port. It holds only
// what the reader calls:
// - update service (real): packages are UPDATES_DIR/<a.b.c.d>.zip, with an optional note file
//   <a.b.c.d>.txt and an empty marker <a.b.c.d>.force beside them for a forced update;
// - WeChat sign-in (plain stand-in: every scanned code is confirmed at once) and /v1/me;
// - licence: /v2/entitlement always refuses, so no entitlement is ever issued.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ReaderService
{
    public sealed class ReaderService : IDisposable
    {
        // A blank 1x1 PNG, the placeholder QR image.
        private const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4//8/AwAI/AL+p5qgoAAAAABJRU5ErkJggg==";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _updatesDir;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _sceneTickets = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _ticketUsers = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _tokenUsers = new Dictionary<string, string>();

        public ReaderService(int port, string updatesDir)
        {
            _updatesDir = updatesDir;
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Loop);
        }

        public string Url { get; }

        public void Dispose() { _listener.Close(); }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, new JObject { ["error"] = "server_error", ["message"] = ex.Message }); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            if (path == "/v1/update") { Reply(ctx, 200, Update(req.QueryString["version"])); return; }
            if (path.StartsWith("/v1/packages/")) { Package(ctx, Path.GetFileName(path)); return; }
            if (path == "/v2/entitlement")
            {
                Reply(ctx, 403, new JObject { ["error"] = "no_entitlement", ["message"] = "此服务不签发阅读权益" });
                return;
            }
            lock (_lock)
            {
                if (path == "/v1/wx/qrcode" && req.HttpMethod == "POST")
                {
                    string scene = NewId();
                    _sceneTickets[scene] = NewId();
                    _ticketUsers[_sceneTickets[scene]] = "u" + _sceneTickets.Count;
                    Reply(ctx, 200, new JObject { ["scene"] = scene, ["image"] = BlankPng, ["mock"] = true });
                }
                else if (path == "/v1/wx/poll")
                {
                    string ticket;
                    Reply(ctx, 200, _sceneTickets.TryGetValue(req.QueryString["scene"] ?? "", out ticket)
                        ? new JObject { ["status"] = "bound", ["ticket"] = ticket }
                        : new JObject { ["status"] = "invalid" });
                }
                else if (path == "/v1/wx/exchange" && req.HttpMethod == "POST")
                {
                    string ticket = (string)Body(req)["ticket"] ?? "", user;
                    if (!_ticketUsers.TryGetValue(ticket, out user))
                    {
                        Reply(ctx, 400, new JObject { ["error"] = "invalid_ticket", ["message"] = "登录票据无效或已使用" });
                        return;
                    }
                    _ticketUsers.Remove(ticket);
                    string token = NewId();
                    _tokenUsers[token] = user;
                    Reply(ctx, 200, new JObject { ["token"] = token });
                }
                else if (path == "/v1/me")
                {
                    string user;
                    if (!_tokenUsers.TryGetValue(Bearer(req), out user)) { Reply(ctx, 401, new JObject { ["error"] = "unauthorized", ["message"] = "请重新登录" }); return; }
                    Reply(ctx, 200, new JObject
                    {
                        ["user_id"] = user, ["identity_type"] = "wechat", ["identity_mask"] = "微信用户 " + user,
                        ["lifetime"] = 0, ["banned"] = 0, ["expire_at"] = "",
                        ["server_now"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }
                else if (path == "/v1/logout" && req.HttpMethod == "POST")
                {
                    _tokenUsers.Remove(Bearer(req));
                    Reply(ctx, 200, new JObject());
                }
                else Reply(ctx, 404, new JObject { ["error"] = "not_found", ["message"] = path });
            }
        }

        // The newest package whose version is higher than the reader's, or update 0.
        private JObject Update(string version)
        {
            Version current;
            if (!Version.TryParse(version ?? "", out current)) return new JObject { ["update"] = 0 };
            var newest = Directory.GetFiles(_updatesDir, "*.zip")
                .Select(f => new { File = f, Version = ParseVersion(Path.GetFileNameWithoutExtension(f)) })
                .Where(p => p.Version != null && p.Version > current)
                .OrderByDescending(p => p.Version).FirstOrDefault();
            if (newest == null) return new JObject { ["update"] = 0 };
            string name = Path.GetFileNameWithoutExtension(newest.File), notes = Path.ChangeExtension(newest.File, ".txt");
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(newest.File))
                return new JObject
                {
                    ["update"] = 1, ["version"] = name,
                    ["force"] = File.Exists(Path.ChangeExtension(newest.File, ".force")) ? 1 : 0,
                    ["notes"] = File.Exists(notes) ? File.ReadAllText(notes) : "",
                    ["url"] = Url + "v1/packages/" + name + ".zip",
                    ["sha256"] = string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2"))),
                    ["size"] = fs.Length
                };
        }

        private void Package(HttpListenerContext ctx, string name)
        {
            string file = Path.Combine(_updatesDir, name);
            if (ParseVersion(Path.GetFileNameWithoutExtension(name)) == null || !File.Exists(file)) { Reply(ctx, 404, new JObject { ["error"] = "not_found" }); return; }
            byte[] bytes = File.ReadAllBytes(file);
            ctx.Response.ContentType = "application/zip";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // Four non-negative parts, as the reader's AppVersion takes them.
        private static Version ParseVersion(string s)
        {
            Version v;
            return s.Split('.').Length == 4 && Version.TryParse(s, out v) ? v : null;
        }

        private static JObject Body(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                string text = r.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
        }

        private static string Bearer(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"] ?? "";
            return auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
        }

        private static string NewId() { return Guid.NewGuid().ToString("N"); }

        private static void Reply(HttpListenerContext ctx, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
