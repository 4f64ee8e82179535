/*
 * Talks to the membership HTTP API and keeps the local account view in the key-value store.
 * Requests go either through the synchronous Send path or the cancellable RequestAsync path; both
 * use one HttpClient with an 8-second limit and the base address from ApiBase. Account responses
 * are mapped by FromJson into AccountState and written by Save. The token goes to
 * SecureAccountStorage, and signed entitlements are verified by EntitlementVerifier before they
 * are cached. Offline reading is decided from those cached values by CanReadCached and the clock
 * checks, while QR and recovery logins fetch everything first and return a pending object whose
 * Commit writes local state once.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalbeTra.Security;
using RalbeTra.Storage;

namespace RalbeTra.Membership
{
    /// <summary>
    /// All account values live under the "Ixtara.Account" section of SqliteStore. The token and the
    /// signed entitlement cache are owned by SecureAccountStorage, which is built over the same
    /// store.
    /// </summary>
    public sealed class MembershipClient
    {
        /// <summary>
        /// When ApiBase equals this word in any letter case, Enabled turns false and CanReadCached
        /// lets reading through without any checks.
        /// </summary>
        public const string Off = "off";
        /// <summary>
        /// Number of days a last server check stays usable offline; LifetimeOfflineExpired and
        /// ClockRolledForward both compare against it.
        /// </summary>
        public const int LifetimeOfflineDays = 7;
        /// <summary>
        /// Sent to every product-scoped endpoint and passed to signature verification, so a cached
        /// envelope is always checked against this product.
        /// </summary>
        private const string ReadingProduct = "reading";

        private readonly SqliteStore _store;
        private readonly SecureAccountStorage _secure;
        private readonly EntitlementVerifier _entitlementVerifier;
        private readonly HttpClient _http;

        public MembershipClient(SqliteStore store)
        {
            _store = store;
            _secure = new SecureAccountStorage(store);
            // The verifier is built over a key ring holding two key ids. The ring is fixed here at
            // construction, so changing the accepted keys means changing this list.
            _entitlementVerifier = new EntitlementVerifier(new EntitlementKeyRing()
                .Add("ent-prod-2026-01", "QrszsnK1/8bffCMdpRVaCjIt6t1HtzyuJMIYWzau0sE=")
                .Add("ent-prod-2027-01", "BGBLtqdG88MvImnBJwaj5/qED/WUEYzbf9pZqixQPao="));
            // Transparent gzip and deflate decoding means response text reaches ParseBody already
            // decompressed.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                       | System.Net.DecompressionMethods.Deflate
            };
            // This Timeout also seeds the linked deadline in RequestAsync, so both request paths
            // share the same 8-second limit.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        }

        /// <summary>
        /// Lets a supplied message handler and verifier be injected. No decompression is configured
        /// here; the handler is used as given.
        /// </summary>
        internal MembershipClient(SqliteStore store, HttpMessageHandler handler, EntitlementVerifier verifier)
        {
            _store = store;
            _secure = new SecureAccountStorage(store);
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            _entitlementVerifier = verifier;
        }

        /// <summary>
        /// Read on every request, so changing the stored value redirects the next call without
        /// rebuilding the client. A blank value falls back to the default base. A value naming the
        /// older API host, with either scheme, any letter case and a trailing slash, is rewritten
        /// to the default too. The result is trimmed of spaces but may keep a trailing slash, which
        /// callers strip.
        /// </summary>
        public string ApiBase
        {
            get
            {
                string v = _store.GetKey("Ixtara.Account", "ApiBase", "");
                if (string.IsNullOrWhiteSpace(v)) v = "https://reader.example";
                if (string.Equals(v.Trim().TrimEnd('/'), "https://api.reader.example", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v.Trim().TrimEnd('/'), "http://api.reader.example", StringComparison.OrdinalIgnoreCase))
                    v = "https://reader.example";
                return v.Trim();
            }
        }

        /// <summary>
        /// ApiBase already replaces blanks with the default, so this is false only when the stored
        /// base is the word off.
        /// </summary>
        public bool Enabled
        {
            get
            {
                string v = ApiBase;
                return !string.IsNullOrEmpty(v) && !string.Equals(v, Off, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Access token lives in secure storage, never in plain sqlite. Reads fall back to the
        // legacy sqlite value (and migrate it) for accounts written by older builds.
        public string Token { get { return _secure.ReadTokenMigrating("Ixtara.Account", "Token"); } }
        /// <summary>True when the signed entitlement store is active (see
        /// SecureAccountStorage.SignedMode).</summary>
        public bool SignedMode { get { return _secure.SignedMode; } }
        /// <summary>
        /// Goes through Token, so each check reads secure storage and may perform the legacy
        /// migration.
        /// </summary>
        public bool LoggedIn { get { return !string.IsNullOrEmpty(Token); } }
        /// <summary>
        /// Int turns missing or non-numeric text into 0, so an unreadable flag reads as not
        /// lifetime (and, below, as not banned).
        /// </summary>
        public int CachedLifetime { get { return Int(_store.GetKey("Ixtara.Account", "Lifetime", "0")); } }
        public int CachedBanned { get { return Int(_store.GetKey("Ixtara.Account", "Banned", "0")); } }
        public string CachedExpireAt { get { return _store.GetKey("Ixtara.Account", "ExpireAt", ""); } }
        public string CachedUserId { get { return _store.GetKey("Ixtara.Account", "UserId", ""); } }
        public string CachedPhoneMask { get { return _store.GetKey("Ixtara.Account", "PhoneMask", ""); } }
        /// <summary>
        /// Saved accounts may lack IdentityType; a stored phone mask then implies "phone",
        /// otherwise the result is empty.
        /// </summary>
        public string CachedIdentityType
        {
            get
            {
                string type = _store.GetKey("Ixtara.Account", "IdentityType", "");
                if (!string.IsNullOrEmpty(type)) return type;
                return !string.IsNullOrEmpty(CachedPhoneMask) ? "phone" : "";
            }
        }
        public string CachedEmailMask { get { return _store.GetKey("Ixtara.Account", "EmailMask", ""); } }
        /// <summary>
        /// Falls back from the stored identity mask to the email mask, then to the phone mask. This
        /// is the same preference FromJson uses when building the state.
        /// </summary>
        public string CachedIdentityMask
        {
            get
            {
                string value = _store.GetKey("Ixtara.Account", "IdentityMask", "");
                if (!string.IsNullOrEmpty(value)) return value;
                value = CachedEmailMask;
                if (!string.IsNullOrEmpty(value)) return value;
                return CachedPhoneMask;
            }
        }
        public string CachedBannedReason { get { return _store.GetKey("Ixtara.Account", "BannedReason", ""); } }

        /// <summary>
        /// Blanks each listed key separately and ignores failures, so one bad write does not stop
        /// the rest. KickedOut, the secure token and the signed cache are not in this list, which
        /// is why Logout and SaveAuthenticated clear them separately.
        /// </summary>
        public void ClearAccount()
        {
            string[] keys = { "Token", "ExpireAt", "Lifetime", "Banned", "UserId", "PhoneMask", "IdentityType", "IdentityMask", "EmailMask", "SavedServerNow", "BannedReason", "ServerCheckedAt" };
            foreach (var k in keys)
            {
                try { _store.SetKey("Ixtara.Account", k, ""); } catch { }
            }
        }

        public string CachedServerCheckedAt { get { return _store.GetKey("Ixtara.Account", "ServerCheckedAt", ""); } }

        /// <summary>
        /// Set by MarkKickedOut when a 401 answers the current token; cleared by a successful
        /// snapshot refresh or a new login.
        /// </summary>
        public bool KickedOut { get { return _store.GetKey("Ixtara.Account", "KickedOut", "") == "1"; } }
        public void ClearKickedOut() { try { _store.SetKey("Ixtara.Account", "KickedOut", ""); } catch { } }

        /// <summary>
        /// Overload for callers that do not need the verification code.
        /// </summary>
        public bool CanReadCached(out string reason)
        {
            string ignored;
            return CanReadCached(out reason, out ignored);
        }

        /// <summary>
        /// Gate for page turns. The order matters: disabled membership allows everything, then the
        /// kicked-out flag blocks, then a missing token blocks. Only then is the signed cache read
        /// and re-verified against the current UTC time and the reading product. A verification
        /// failure returns its UiCode in verificationCode, and other exceptions from the cache are
        /// folded into reason.
        /// </summary>
        public bool CanReadCached(out string reason, out string verificationCode)
        {
            verificationCode = "";
            reason = "";
            if (!Enabled) return true;
            if (KickedOut) { reason = "已在其他设备登录"; return false; }
            if (!LoggedIn) { reason = "未登录，不能继续翻页"; return false; }
            try
            {
                string keyId, envelope, sub;
                if (!_secure.TryReadSignedCache(out keyId, out envelope, out sub))
                {
                    reason = "签名权益缓存缺失，需要联网刷新";
                    return false;
                }
                // Verification runs on every check, not once at login, so an envelope that has
                // since expired or fails its signature stops reading even while offline.
                _secure.VerifyAndCommit(_entitlementVerifier, keyId, envelope, ReadingProduct, DateTime.UtcNow);

                return true;
            }
            catch (EntitlementVerificationException ex)
            {
                verificationCode = ex.UiCode;
                reason = "签名权益不可用：" + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                reason = "签名权益缓存不可用：" + ex.Message;
                return false;
            }
        }

        public bool LifetimeOfflineExpired
        {
            get
            {
                // No recorded server check counts as expired. Example: a check saved 8 days ago
                // gives 8 > 7, so expired; 6 days ago does not. The test is strictly greater-than,
                // so exactly 7 days still passes.
                var checkedAt = ParseExpire(CachedServerCheckedAt);
                if (!checkedAt.HasValue) return true;
                return DateTime.Now - checkedAt.Value > TimeSpan.FromDays(LifetimeOfflineDays);
            }
        }

        /// <summary>上次服务器校验时间比本机当前时刻晚一天以上 → 视为时钟回拨。
        /// 容差 1 天，避免夏令时或时钟微调误判。</summary>
        public bool ClockRolledBack
        {
            get
            {
                var checkedAt = ParseExpire(CachedServerCheckedAt);
                // A missing or unparsable timestamp returns false here, unlike
                // LifetimeOfflineExpired, which treats it as expired.
                if (!checkedAt.HasValue) return false;
                return checkedAt.Value - DateTime.Now > TimeSpan.FromDays(1);
            }
        }

        /// <summary>距上次服务器校验已超过离线期限，且账号不是终身会员。</summary>
        public bool ClockRolledForward
        {
            get
            {
                var checkedAt = ParseExpire(CachedServerCheckedAt);
                if (!checkedAt.HasValue) return false;
                // Same 7-day test as LifetimeOfflineExpired, but it also requires CachedLifetime
                // to be 0, and a missing timestamp yields false.
                return DateTime.Now - checkedAt.Value > TimeSpan.FromDays(LifetimeOfflineDays) && CachedLifetime == 0;
            }
        }


        public void SendEmailCode(string email, string captchaId, string captchaCode)
        {
            var body = new JObject
            {
                ["email"] = email,
                ["purpose"] = "register",
                ["captcha_id"] = captchaId,
                ["captcha_code"] = captchaCode
            };
            // The response body is discarded; only an ApiException on failure reaches the caller.
            PostRaw("/v1/email/send", body, null);
        }

        // On success the server returns an authenticated session (token + state) so the dialog can
        // log the user straight in instead of forcing a separate login.
        public AccountState RegisterEmail(string email, string password, string emailCode)
        {
            var body = new JObject
            {
                ["email"] = email,
                ["password"] = password,
                ["email_code"] = emailCode,
                ["product"] = ReadingProduct
            };
            return Authenticate("/v1/email/register", body);
        }

        public AccountState LoginDesktop(string account, string password)
        {
            var body = new JObject { ["account"] = account, ["password"] = password };
            return Authenticate("/v1/desktop/login", body);
        }

        // Shared success path for register / desktop-login: stores the token and caches the state.
        private AccountState Authenticate(string path, JObject body)
        {
            // POST without a bearer token. A 401 here cannot trigger the kicked-out path, because
            // Send clears state only when the request carried the current token.
            JObject obj = GetRawPost(path, body, null);
            string token = (string)obj["token"];
            // A success status without a token is treated as failure before anything is written,
            // so local state stays untouched.
            if (string.IsNullOrWhiteSpace(token))
                throw new ApiException(0, "bad_auth", "服务端未返回登录令牌。");
            AccountState st = FromJson(obj);
            // Fresh credential = fresh standing; never seed lifetime or expiry from the login response.
            st.Lifetime = 0;
            st.ExpireAt = "";
            // The default flag also clears the signed entitlement cache. After this login,
            // CanReadCached fails until Me or RefreshSignedEntitlement stores a fresh envelope.
            SaveAuthenticated(st, token);
            return st;
        }

        public void SendPasswordResetCode(string channel, string identity, string captchaId, string captchaCode)
        {
            var body = new JObject
            {
                ["channel"] = channel,
                ["identity"] = identity,
                ["captcha_id"] = captchaId,
                ["captcha_code"] = captchaCode
            };
            // Also copies the identity under a key named by the channel value; for example,
            // channel "email" adds an "email" field next to the generic channel and identity pair.
            body[channel] = identity;
            PostRaw("/v1/password/reset/send", body, null);
        }

        public void ResetPassword(string channel, string identity, string code, string newPassword)
        {
            var body = new JObject
            {
                ["channel"] = channel,
                ["identity"] = identity,
                ["code"] = code,
                ["new_password"] = newPassword
            };
            body[channel] = identity;
            PostRaw("/v1/password/reset", body, null);
        }

        public AccountState Me()
        {
            // The snapshot runs first and saves the state and server-check time and clears
            // KickedOut. A failing entitlement call afterwards therefore still leaves the
            // refreshed account view saved.
            AccountState st = RefreshReadingAccountSnapshot();
            RefreshSignedEntitlement();
            return st;
        }

        public AccountState RefreshReadingAccountSnapshot()
        {
            // Uses the current token, so a 401 here marks the account kicked out through Send.
            JObject raw = GetRaw("/v1/me?product=" + ReadingProduct, Token);
            AccountState st = FromJson(raw);
            Save(st);
            // When the server omits server_now, SaveServerChecked stores local time instead.
            SaveServerChecked(st.ServerNow);
            ClearKickedOut();
            return st;
        }

        public EntitlementVerificationResult RefreshSignedEntitlement()
        {
            try
            {
                return VerifySignedResponse(GetRaw("/v2/entitlement?product=" + ReadingProduct, Token));
            }
            catch (EntitlementVerificationException ex) when (ex.UiCode == "inactive" || ex.UiCode == "entitlement_expired")
            {
                // Inactive or expired entitlements wipe the cached envelope before rethrowing, so
                // CanReadCached then reports the cache as missing. Other verification errors leave
                // the previous cache in place.
                _secure.ClearSignedCache();
                throw;
            }
        }

        private EntitlementVerificationResult VerifySignedResponse(JObject o)
        {
            // Requires both a subject id and an envelope object. The envelope is re-serialised
            // compactly, then verified and committed. It is written to the cache only if that did
            // not throw, so a rejected envelope never replaces a cached one.
            string subject = (string)o["entitlement_subject_id"] ?? "";
            JObject envelope = o["envelope"] as JObject;
            if (string.IsNullOrEmpty(subject) || envelope == null)
                throw new ApiException(0, "bad_entitlement", "服务端未返回完整的签名权益");
            string json = envelope.ToString(Formatting.None);
            var result = _secure.VerifyAndCommit(_entitlementVerifier, json, subject, ReadingProduct, DateTime.UtcNow);
            _secure.WriteSignedCache(json, subject, ReadingProduct);

            return result;
        }

        public void Logout()
        {
            // Best effort: revoke the server session. Failure is fine; local clear proceeds.
            try { PostRaw("/v1/logout", new JObject(), Token); } catch { }
            // Local clearing runs even if the server call failed. ClearAccount blanks the sqlite
            // keys and ClearTokenOnly removes the secure token.
            ClearAccount();
            ClearTokenOnly();
            try { _secure.ClearSignedCache(); } catch { }
        }

        /// <summary>Request a fresh captcha and return its id (the image is fetched from
        /// /v1/captcha/image/{id}).</summary>
        public string Captcha()
        {
            var o = GetRaw("/v1/captcha", null);
            // Returns an empty string rather than null when the server omits captcha_id.
            return (string)o["captcha_id"] ?? "";
        }

        /// <summary>Fetch the PNG bytes for a captcha issued by <see cref="Captcha"/>.</summary>
        public byte[] CaptchaImage(string captchaId)
        {
            // The response is binary, so it bypasses Send and ParseBody. Any failure, including a
            // non-success status raised by EnsureSuccessStatusCode, becomes a network_error
            // ApiException.
            string url = ApiBase.TrimEnd('/') + "/v1/captcha/image/" + captchaId;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    StampVersion(req);
                    using (var resp = _http.SendAsync(req).GetAwaiter().GetResult())
                    {
                        resp.EnsureSuccessStatusCode();
                        return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApiException(0, "network_error", "无法获取图形验证码：" + ex.Message);
            }
        }

        public void SendReadingLinkCode(string channel, string identity, string captchaId, string captchaCode)
        {
            var body = new JObject
            {
                ["channel"] = channel,
                ["identity"] = identity,
                ["captcha_id"] = captchaId,
                ["captcha_code"] = captchaCode
            };
            // Sent with the current token, unlike the other code-sending calls.
            PostRaw("/v1/reading/link/code", body, Token);
        }

        public Task<JObject> CreateReadingLinkQrAsync(string channel, string identity, string verificationCode, CancellationToken ct)
        {
            // Checked before the body is built; RequestAsync checks again before sending.
            ct.ThrowIfCancellationRequested();
            var body = new JObject
            {
                ["channel"] = channel,
                ["identity"] = identity,
                ["verification_code"] = verificationCode,
                ["page"] = "pages/index/index"
            };
            return RequestAsync("/v1/reading/link/qrcode", body, Token, ct);
        }

        public Task<JObject> CreateWechatQrAsync(bool allowSignup, CancellationToken ct)
        {
            var body = new JObject
            {
                ["product"] = ReadingProduct,
                ["page"] = "pages/index/index",
                ["allow_signup"] = allowSignup
            };
            // No token is sent; the login has not happened yet.
            return RequestAsync("/v1/wx/qrcode", body, null, ct);
        }

        public Task<JObject> PollWechatAsync(string scene, CancellationToken ct)
        {
            // A null scene becomes an empty query value. With no body, RequestAsync sends GET.
            return RequestAsync("/v1/wx/poll?scene=" + Uri.EscapeDataString(scene ?? ""), null, null, ct);
        }

        public async Task<PendingRecovery> RecoverReadingAccountAsync(string channel, string identity, string code, CancellationToken ct)
        {
            // Verifies the old-account code, then proves the returned token by fetching /me with
            // it, all without touching local storage.
            var obj = await RequestAsync("/v1/reading/recover/login", new JObject
            {
                ["channel"] = channel,
                ["identity"] = identity,
                ["code"] = code,
                ["page"] = "pages/index/index"
            }, null, ct).ConfigureAwait(false);
            string recoveryToken = (string)obj["token"];
            if (string.IsNullOrEmpty(recoveryToken))
                throw new ApiException(0, "bad_recover", "老账号验证未返回令牌");
            JObject meRaw = await RequestAsync("/v1/me?product=" + ReadingProduct, null, recoveryToken, ct).ConfigureAwait(false);
            AccountState st = FromJson(meRaw);
            // The commit saves with the default flag, so any signed entitlement cache is cleared
            // and has to be refreshed later.
            var login = new PendingWechatLogin(() =>
            {
                SaveAuthenticated(st, recoveryToken);
                return st;
            }, ct);
            return new PendingRecovery(obj, login);
        }

        public async Task<PendingWechatLogin> ExchangeWechatAsync(string ticket, CancellationToken ct)
        {
            var obj = await RequestAsync("/v1/wx/exchange", new JObject { ["ticket"] = ticket }, null, ct).ConfigureAwait(false);
            string token = (string)obj["token"];
            if (string.IsNullOrEmpty(token)) throw new ApiException(0, "bad_exchange", "扫码登录未返回令牌");
            // Verify token + fetch state BEFORE the caller touches our store, so a failed/slow
            // /me doesn't leave the user "logged in" with an empty account view.
            JObject meRaw = await RequestAsync("/v1/me?product=" + ReadingProduct, null, token, ct).ConfigureAwait(false);
            AccountState st = FromJson(meRaw);
            // The entitlement response is fetched now but verified only at commit, so verification
            // and the account write happen together inside the caller's Commit.
            JObject signedRaw = await RequestAsync("/v2/entitlement?product=" + ReadingProduct, null, token, ct).ConfigureAwait(false);
            return new PendingWechatLogin(() =>
            {
                try
                {
                    VerifySignedResponse(signedRaw);
                }
                catch (EntitlementVerificationException ex) when (ex.UiCode == "inactive" || ex.UiCode == "entitlement_expired")
                {
                    SaveAuthenticated(st, token, false);
                    SaveServerChecked(st.ServerNow);
                    throw;
                }
                // Passing true keeps the envelope that VerifySignedResponse just wrote; the
                // default would wipe it.
                SaveAuthenticated(st, token, true);
                SaveServerChecked(st.ServerNow);
                return st;
            }, ct);
        }

        public void SendReadingRecoverCode(string channel, string identity, string captchaId, string captchaCode)
        {
            var body = new JObject
            {
                ["channel"] = channel,
                ["identity"] = identity,
                ["captcha_id"] = captchaId,
                ["captcha_code"] = captchaCode
            };
            PostRaw("/v1/reading/recover/code", body, null);
        }

        public void MarkKickedOut()
        {
            try { _store.SetKey("Ixtara.Account", "KickedOut", "1"); } catch { }
        }

        /// <summary>True when the configured API base targets the local machine (dev server).</summary>
        public bool IsLoopback
        {
            get
            {
                string b = ApiBase.ToLowerInvariant();
                // Substring match on the lowercased base, so any base containing one of these
                // texts anywhere counts as loopback.
                return b.Contains("127.0.0.1") || b.Contains("localhost") || b.Contains("[::1]");
            }
        }

        private void PostRaw(string path, JObject body, string token)
        {
            // The parsed body is discarded; error responses still surface as exceptions from Send.
            GetRawPost(path, body, token);
        }

        private JObject GetRaw(string path, string token)
        {
            return GetRawWithToken(path, token);
        }

        private JObject GetRawWithToken(string path, string token)
        {
            // TrimEnd removes every trailing slash from the base, and every caller passes a path
            // starting with a slash, so exactly one separator results.
            var req = new HttpRequestMessage(HttpMethod.Get, ApiBase.TrimEnd('/') + path);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Add("Authorization", "Bearer " + token);
            StampVersion(req);
            return Send(req);
        }

        private JObject GetRawPost(string path, JObject body, string token)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, ApiBase.TrimEnd('/') + path);
            req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(token))
                req.Headers.Add("Authorization", "Bearer " + token);
            StampVersion(req);
            return Send(req);
        }

        /// <summary>Identify the client version to the server. A header that fails to be added
        /// must not break a request.</summary>
        private static void StampVersion(HttpRequestMessage req)
        {
            try { req.Headers.TryAddWithoutValidation("X-Client-Version", RalbeTra.Update.AppVersion.Current); }
            catch { }
        }

        private async Task<JObject> RequestAsync(string path, JObject body, string token, CancellationToken ct)
        {
            // Async counterpart of Send. Cancellation by ct surfaces as
            // OperationCanceledException, ApiExceptions from error responses pass through, and
            // everything else, including the internal deadline, becomes network_error. Unlike
            // Send, it does not clear the token or mark the account kicked out on 401.
            ct.ThrowIfCancellationRequested();
            // Requests without a body are sent as GET, requests with a body as POST.
            using (var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, ApiBase.TrimEnd('/') + path))
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    if (body != null)
                        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    if (!string.IsNullOrEmpty(token))
                        req.Headers.Add("Authorization", "Bearer " + token);
                    StampVersion(req);
                    // With ResponseHeadersRead, the client Timeout covers only the wait for
                    // headers. This linked deadline of the same length bounds the whole exchange,
                    // including the body read.
                    deadline.CancelAfter(_http.Timeout);
                    try
                    {
                        using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                        {
                            // ReadAsStringAsync takes no token here, so this registration disposes
                            // the response when the deadline fires, which aborts a stalled body
                            // read. The check below turns that into cancellation.
                            using (deadline.Token.Register(resp.Dispose))
                            {
                                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                deadline.Token.ThrowIfCancellationRequested();
                                JObject obj = ParseBody(req, text);
                                if (!resp.IsSuccessStatusCode) throw ResponseError(resp, obj);
                                return obj;
                            }
                        }
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(ct);
                    }
                    catch (ApiException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new ApiException(0, "network_error", "无法连接服务器：" + ex.Message);
                    }
                }
            }
        }

        // The `/v2/entitlement` response is parsed strictly so it can be re-canonicalized
        // byte-for-byte before signature verification. Every other endpoint parses leniently.
        private static JObject ParseBody(HttpRequestMessage req, string text)
        {
            try
            {
                // Empty bodies give an empty object. Any parse failure wraps the raw text as
                // "message", so ResponseError can still show it, and an unparsable success
                // response returns an object holding only that message.
                if (string.IsNullOrWhiteSpace(text)) return new JObject();
                // The match uses the path only, so query strings such as ?product= do not affect
                // which parser is chosen.
                return req.RequestUri.AbsolutePath.EndsWith("/v2/entitlement", StringComparison.Ordinal)
                    ? (JObject)JcsCanonicalizer.ParseStrict(text)
                    : JObject.Parse(text);
            }
            catch { return new JObject { ["message"] = text }; }
        }

        private static ApiException ResponseError(HttpResponseMessage resp, JObject o)
        {
            // Example: a 500 response whose body is {"message":"x"} with no error field gives code
            // http_500 and message x.
            string err = (string)o["error"] ?? "http_" + ((int)resp.StatusCode);
            return new ApiException((int)resp.StatusCode, err, (string)o["message"] ?? "请求失败");
        }

        private JObject Send(HttpRequestMessage req)
        {
            HttpResponseMessage resp;
            string text;
            JObject obj;
            try
            {
                // Only transport failures are wrapped as network_error; error statuses are
                // converted by ResponseError after the body is parsed.
                resp = _http.SendAsync(req).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new ApiException(0, "network_error", "无法连接服务器：" + ex.Message);
            }
            text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            obj = ParseBody(req, text);
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    && req.Headers.Authorization != null
                    && string.Equals(req.Headers.Authorization.Parameter, Token, StringComparison.Ordinal))
                {
                    // Compare-and-clear: an old request completing after the user already logged
                    // in again must never wipe the newer successful login.
                    try { ClearTokenOnly(); } catch { }
                    try { _secure.ClearSignedCache(); } catch { }
                    try { MarkKickedOut(); } catch { }
                }
                // The server's error is thrown after cleanup, and each cleanup step swallows its
                // own failure so it never replaces that error.
                throw ResponseError(resp, obj);
            }
            return obj;
        }

        /// <summary>
        /// Clears both the secure token and the legacy sqlite copy, so the migrating read in Token
        /// cannot bring an old value back.
        /// </summary>
        private void ClearTokenOnly()
        {
            try { _secure.ClearToken(); } catch { }
            try { _store.SetKey("Ixtara.Account", "Token", ""); } catch { }
        }

        /// <summary>
        /// Missing fields become empty strings or 0. Identity fallback example: no identity_mask,
        /// email absent and phone set gives the phone as mask and "phone" as type; with email set,
        /// email wins for both.
        /// </summary>
        private static AccountState FromJson(JObject o)
        {
            var st = new AccountState();
            st.PhoneMask = (string)o["phone"] ?? "";
            st.EmailMask = (string)o["email"] ?? "";
            st.IdentityType = (string)o["identity_type"] ?? "";
            st.IdentityMask = (string)o["identity_mask"] ?? "";
            if (string.IsNullOrEmpty(st.IdentityMask)) st.IdentityMask = string.IsNullOrEmpty(st.EmailMask) ? st.PhoneMask : st.EmailMask;
            if (string.IsNullOrEmpty(st.IdentityType) && !string.IsNullOrEmpty(st.IdentityMask))
                st.IdentityType = string.IsNullOrEmpty(st.EmailMask) ? "phone" : "email";
            st.ExpireAt = (string)o["expire_at"] ?? "";
            st.Lifetime = (int?)o["lifetime"] ?? 0;
            st.Banned = (int?)o["banned"] ?? 0;
            st.BannedReason = (string)o["banned_reason"] ?? "";
            st.UserId = (string)o["user_id"] ?? "";
            st.ServerNow = (string)o["server_now"] ?? "";
            return st;
        }

        /// <summary>
        /// Order: optionally wipe the signed cache, blank all account keys, write the new state,
        /// then the token, then clear KickedOut. ClearAccount runs before Save so fields absent
        /// from the new state do not survive from a previous account. It also blanks
        /// ServerCheckedAt, which is why ExchangeWechatAsync calls SaveServerChecked afterwards.
        /// </summary>
        internal void SaveAuthenticated(AccountState st, string token, bool preserveSignedEntitlement = false)
        {
            if (!preserveSignedEntitlement)
                _secure.ClearSignedCache();
            ClearAccount();
            Save(st);
            SaveToken(token);
            ClearKickedOut();
        }

        /// <summary>
        /// ServerCheckedAt is not written here; SaveServerChecked owns it.
        /// </summary>
        public void Save(AccountState st)
        {
            try
            {
                _store.SetKey("Ixtara.Account", "SavedServerNow", st.ServerNow ?? "");
                _store.SetKey("Ixtara.Account", "ExpireAt", st.ExpireAt ?? "");
                _store.SetKey("Ixtara.Account", "PhoneMask", st.PhoneMask ?? "");
                _store.SetKey("Ixtara.Account", "IdentityType", st.IdentityType ?? "");
                _store.SetKey("Ixtara.Account", "IdentityMask", st.IdentityMask ?? "");
                _store.SetKey("Ixtara.Account", "EmailMask", st.EmailMask ?? "");
                _store.SetKey("Ixtara.Account", "UserId", st.UserId ?? "");
                _store.SetKey("Ixtara.Account", "Lifetime", st.Lifetime.ToString());
                _store.SetKey("Ixtara.Account", "Banned", st.Banned.ToString());
                _store.SetKey("Ixtara.Account", "BannedReason", st.BannedReason ?? "");
            }
            catch { }
        }

        public void SaveServerChecked(string serverNow)
        {
            // Falls back to local time in the same format that ParseExpire tries first.
            string value = string.IsNullOrWhiteSpace(serverNow) ? NowText() : serverNow;
            try { _store.SetKey("Ixtara.Account", "ServerCheckedAt", value); } catch { }
        }

        private static string NowText()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public void SaveToken(string token)
        {
            _secure.WriteToken(token ?? "");
            // The sqlite copy is blanked after the secure write, so the legacy fallback in Token
            // finds nothing.
            _store.SetKey("Ixtara.Account", "Token", "");
        }

        /// <summary>
        /// Tries the exact "yyyy-MM-dd HH:mm:ss" form with invariant culture, then a
        /// culture-dependent general parse, and returns null for blank or unparsable text. Results
        /// carry no time zone and are compared with local DateTime.Now.
        /// </summary>
        public static DateTime? ParseExpire(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime dt;
            if (DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return dt;
            if (DateTime.TryParse(s, out dt)) return dt;
            return null;
        }

        private static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }

        /// <summary>
        /// Holds a login that has been fetched but not yet stored. Commit runs the delegate at most
        /// once, even across threads, because Interlocked.Exchange hands it to only one caller.
        /// </summary>
        public sealed class PendingWechatLogin
        {
            private readonly CancellationToken _attempt;
            private Func<AccountState> _commit;

            internal PendingWechatLogin(Func<AccountState> commit, CancellationToken attempt)
            {
                _attempt = attempt;
                _commit = commit;
            }

            public AccountState Commit(CancellationToken ct)
            {
                // Cancellation is checked before the delegate is claimed, so a cancelled commit
                // leaves it unclaimed. Once the attempt token is cancelled, though, every later
                // Commit throws as well.
                _attempt.ThrowIfCancellationRequested();
                ct.ThrowIfCancellationRequested();
                Func<AccountState> commit = Interlocked.Exchange(ref _commit, null);
                // A second Commit after a successful claim throws. If the delegate itself throws,
                // it is already claimed and cannot be retried.
                if (commit == null) throw new InvalidOperationException("该登录结果已提交");
                return commit();
            }
        }

        /// <summary>
        /// Pairs the raw recovery response, for the caller to inspect, with the pending login that
        /// stores the account.
        /// </summary>
        public sealed class PendingRecovery
        {
            private readonly PendingWechatLogin _login;
            public JObject Response { get; }

            internal PendingRecovery(JObject response, PendingWechatLogin login)
            {
                Response = response;
                _login = login;
            }

            public AccountState Commit(CancellationToken ct)
            {
                return _login.Commit(ct);
            }
        }
    }
}
