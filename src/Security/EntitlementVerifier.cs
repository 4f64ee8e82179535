/*
 * Checks a signed entitlement envelope of the form {protected, payload, signature} and returns a
 * typed view of it. The JSON is first parsed strictly. The signature must then match: it is
 * verified over a canonical UTF-8 form of the header and payload, using an Ed25519 public key
 * looked up by key_id in the key ring. Only after that are the payload fields checked: closed
 * field sets, schema and version, subject, product, time window, version high-water mark, expiry
 * and active flag. Every rejection is an EntitlementVerificationException carrying a stable code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace RalbeTra.Security
{
    /// <summary>验签失败时保留稳定错误码，调用方可用于 UI、日志和自动化断言。</summary>
    public sealed class EntitlementVerificationException : Exception
    {
        public string Code { get; }
        public string UiCode { get; }

        /// <summary>
        /// Runs the two-argument constructor first, which sets Code and UiCode to the same value,
        /// and then replaces UiCode only. This lets one failure share a Code with others but show a
        /// different UI code, as the expire_at check does with offline_expired and
        /// entitlement_expired.
        /// </summary>
        internal EntitlementVerificationException(string code, string message, string uiCode)
            : this(code, message)
        {
            UiCode = uiCode;
        }

        /// <summary>
        /// Both public constructors give Code and UiCode the same value.
        /// </summary>
        public EntitlementVerificationException(string code, string message) : base(message) => Code = UiCode = code;
        public EntitlementVerificationException(string code, string message, Exception innerException) : base(message, innerException) => Code = UiCode = code;
    }

    /// <summary>已通过签名、域、版本和时间窗口验证的权益视图。</summary>
    public sealed class EntitlementVerificationResult
    {
        /// <summary>已验证 payload 的副本。</summary>
        public JObject Payload { get; internal set; }
        public string KeyId { get; internal set; }
        public string SubjectId { get; internal set; }
        public string Product { get; internal set; }
        public long EntitlementVersion { get; internal set; }
        public bool Active { get; internal set; }
        public bool Lifetime { get; internal set; }
        public DateTime IssuedAtUtc { get; internal set; }
        public DateTime NotBeforeUtc { get; internal set; }
        public DateTime ValidUntilUtc { get; internal set; }
        public DateTime? ExpireAtUtc { get; internal set; }
    }

    /// <summary>Ed25519 公钥环。客户端只持有公钥。</summary>
    public sealed class EntitlementKeyRing
    {
        /// <summary>
        /// Keys are compared ordinally, so key ids that differ only by case are distinct entries.
        /// </summary>
        private readonly Dictionary<string, byte[]> _keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the ring itself so that calls can be chained. Adding an existing key_id again
        /// replaces its key.
        /// </summary>
        public EntitlementKeyRing Add(string keyId, string publicKeyBase64)
        {
            if (string.IsNullOrWhiteSpace(keyId)) throw new ArgumentException("key_id 不能为空", nameof(keyId));
            byte[] key;
            // A null key string decodes as empty and is then rejected by the 32-byte length check,
            // not by a null error.
            try { key = Convert.FromBase64String(publicKeyBase64 ?? ""); }
            catch (FormatException cause) { throw new ArgumentException("公钥不是合法 Base64", nameof(publicKeyBase64), cause); }
            if (key.Length != Ed25519PublicKeyParameters.KeySize) throw new ArgumentException("Ed25519 公钥必须是 32 字节", nameof(publicKeyBase64));
            // Stores a copy, so a caller that later changes its own array cannot change the ring.
            _keys[keyId] = (byte[])key.Clone();
            return this;
        }

        internal bool TryGet(string keyId, out byte[] key)
        {
            // A null keyId is looked up as the empty string, which Add never stores because it
            // rejects blank ids, so the lookup fails.
            if (!_keys.TryGetValue(keyId ?? "", out var value)) { key = null; return false; }
            // Hands out a copy, so the verifier cannot alter the stored key.
            key = (byte[])value.Clone();
            return true;
        }
    }

    /// <summary>
    /// 强制保障：未知 key、签名错误、域不匹配、版本回滚和过期 envelope 都拒绝。
    /// </summary>
    public sealed class EntitlementVerifier
    {
        public const string Schema = "com.ixtara.entitlement";
        public const int ProtocolVersion = 1;
        public const string Algorithm = "Ed25519";
        /// <summary>
        /// Limits how far valid_until may lie after issued_at. For example, a gap of exactly 72
        /// hours passes, and one second more is rejected as bad_validity.
        /// </summary>
        private static readonly TimeSpan MaxValidity = TimeSpan.FromDays(3);
        private readonly EntitlementKeyRing _keyRing;

        public EntitlementVerifier(EntitlementKeyRing keyRing) => _keyRing = keyRing ?? throw new ArgumentNullException(nameof(keyRing));

        /// <summary>
        /// `envelopeJson` 必须是未经修改的原始传输对象。签名输入按 JcsCanonicalizer 规则生成：
        /// UTF-8、Ordinal 键排序、无浮点数。
        /// </summary>
        public EntitlementVerificationResult Verify(string envelopeJson, string expectedSubjectId,
            string expectedProduct, long highestEntitlementVersion, DateTime utcNow)
        {
            JToken root;
            // A null string is not wrapped here: ParseStrict throws ArgumentNullException before
            // its try block, and that exception propagates as it is.
            try { root = JcsCanonicalizer.ParseStrict(envelopeJson); }
            catch (JcsException cause) { throw Error("malformed_envelope", "envelope JSON 非法", cause); }
            // A root that parses but is an array, string or number fails here as
            // malformed_envelope.
            return Verify(root as JObject ?? throw Error("malformed_envelope", "envelope 必须是对象"),
                expectedSubjectId, expectedProduct, highestEntitlementVersion, utcNow);
        }

        public EntitlementVerificationResult Verify(JObject envelope, string expectedSubjectId,
            string expectedProduct, long highestEntitlementVersion, DateTime utcNow)
        {
            if (envelope == null) throw Error("malformed_envelope", "envelope 必须是对象");
            if (string.IsNullOrEmpty(expectedSubjectId)) throw new ArgumentException("expectedSubjectId 不能为空", nameof(expectedSubjectId));
            if (string.IsNullOrEmpty(expectedProduct)) throw new ArgumentException("expectedProduct 不能为空", nameof(expectedProduct));
            if (highestEntitlementVersion < 0) throw new ArgumentOutOfRangeException(nameof(highestEntitlementVersion));
            // Any DateTime Kind other than Utc is rejected, including Unspecified, so the time
            // comparisons below never mix local and UTC values.
            if (utcNow.Kind != DateTimeKind.Utc) throw new ArgumentException("utcNow 必须是 UTC", nameof(utcNow));

            // RequireOnly only rejects extra fields. Absent or mistyped fields are caught by the
            // null checks that follow.
            RequireOnly(envelope, "protected", "payload", "signature");
            var header = envelope["protected"] as JObject;
            var payload = envelope["payload"] as JObject;
            // Only a JSON string is accepted as the signature. A number or object becomes null and
            // is rejected as malformed_envelope.
            var signature = envelope["signature"]?.Type == JTokenType.String ? envelope["signature"].Value<string>() : null;
            if (header == null || payload == null || signature == null) throw Error("malformed_envelope", "缺少 protected、payload 或 signature");
            // The header may hold only alg and key_id, so no extra header field can be slipped
            // into the signed input.
            RequireOnly(header, "alg", "key_id");
            if (!string.Equals(RequiredString(header, "alg", "malformed_envelope"), Algorithm, StringComparison.Ordinal)) throw Error("unsupported_alg", "不支持的签名算法");
            string keyId = RequiredString(header, "key_id", "malformed_envelope");
            // An unknown key is rejected before the signature is decoded, so such envelopes all
            // fail as unknown_key and never as bad_signature.
            if (!_keyRing.TryGet(keyId, out var publicKey)) throw Error("unknown_key", "key_id 不在公钥环");

            byte[] signatureBytes;
            try { signatureBytes = Convert.FromBase64String(signature); }
            catch (FormatException cause) { throw Error("malformed_envelope", "signature 不是合法 Base64", cause); }
            // The Ed25519 signature size is 64 bytes. Any other decoded length fails here without
            // running verification.
            if (signatureBytes.Length != Ed25519PrivateKeyParameters.SignatureSize) throw Error("bad_signature", "Ed25519 签名长度错误");
            byte[] signingInput;
            try
            {
                // The signed bytes are the canonical text of an object with just protected and
                // payload. Ordinal sorting puts payload first. The signature field is outside the
                // signed bytes. Deep clones keep the caller's envelope tokens unchanged.
                signingInput = JcsCanonicalizer.Canonicalize(new JObject
                {
                    ["protected"] = header.DeepClone(),
                    ["payload"] = payload.DeepClone()
                });
            }
            catch (JcsException cause) { throw Error("bad_payload", "签名内容无法规范化", cause); }
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(signingInput, 0, signingInput.Length);
            // All the payload checks below run only after this succeeds, so no field of an
            // unsigned or altered payload is trusted or reported on.
            if (!verifier.VerifySignature(signatureBytes)) throw Error("bad_signature", "签名校验失败");

            // A signed payload with any field outside this list is still rejected as bad_payload.
            // Presence is enforced field by field by the Required helpers.
            RequireOnly(payload, "schema", "version", "subject", "product", "active", "lifetime", "expire_at", "issued_at", "not_before", "valid_until", "entitlement_version");
            // A wrong schema string and a wrong version number give the same code,
            // unsupported_version. A field that is missing or of the wrong type gives bad_payload
            // from the helper instead.
            if (!string.Equals(RequiredString(payload, "schema", "bad_payload"), Schema, StringComparison.Ordinal) ||
                RequiredInteger(payload, "version", "bad_payload") != ProtocolVersion) throw Error("unsupported_version", "不支持的 envelope 版本");
            var subject = payload["subject"] as JObject; if (subject == null) throw Error("bad_payload", "subject 必须是对象");
            RequireOnly(subject, "type", "id");
            if (!string.Equals(RequiredString(subject, "type", "bad_payload"), "user", StringComparison.Ordinal) ||
                !string.Equals(RequiredString(subject, "id", "bad_payload"), expectedSubjectId, StringComparison.Ordinal))
                throw Error("subject_mismatch", "subject 与登录用户不一致");
            string product = RequiredString(payload, "product", "bad_payload");
            if (!string.Equals(product, expectedProduct, StringComparison.Ordinal)) throw Error("product_mismatch", "product 与请求不一致");

            bool active = RequiredBoolean(payload, "active");
            bool lifetime = RequiredBoolean(payload, "lifetime");
            DateTime issuedAt = RequiredUtc(payload, "issued_at"), notBefore = RequiredUtc(payload, "not_before"), validUntil = RequiredUtc(payload, "valid_until");
            // Checked before the clock, so an over-long window is rejected even when utcNow lies
            // inside it.
            if (validUntil - issuedAt > MaxValidity) throw Error("bad_validity", "valid_until 超出 3 天上限");
            if (utcNow < notBefore) throw Error("not_yet_valid", "envelope 还没到生效时间");
            // The comparisons are strict, so utcNow exactly equal to not_before or to valid_until
            // is still accepted.
            if (utcNow > validUntil) throw Error("offline_expired", "envelope 已过期，需要联网刷新");
            long entitlementVersion = RequiredInteger(payload, "entitlement_version", "bad_payload");
            if (entitlementVersion < 0) throw Error("bad_payload", "entitlement_version 不能为负数");
            // An equal version is accepted. For example, with a high-water mark of 5, versions 5
            // and 6 pass and 4 is rejected.
            if (entitlementVersion < highestEntitlementVersion) throw Error("rollback_detected", "entitlement_version 发生回滚");

            DateTime? expireAt = null;
            JToken expireToken = payload["expire_at"];
            // A lifetime entitlement must carry expire_at as an explicit JSON null. Leaving the
            // field out fails the expireToken == null test.
            if (lifetime)
            {
                if (expireToken == null || expireToken.Type != JTokenType.Null) throw Error("bad_payload", "终身权益的 expire_at 必须为 null");
            }
            else if (expireToken == null || expireToken.Type == JTokenType.Null)
            {
                // A non-lifetime payload with no expire_at is allowed only when inactive. That
                // case then falls through to the inactive rejection below.
                if (active) throw Error("bad_payload", "非终身且 active 的权益必须给 expire_at");
            }
            else
            {
                // Any non-null expire_at goes through RequiredString, so a number or boolean here
                // fails as bad_payload.
                expireAt = ParseUtc(RequiredString(payload, "expire_at", "bad_payload"), "expire_at");
                // The expiry test runs before the active flag, so an inactive payload with a past
                // expire_at reports offline_expired, not inactive.
                if (utcNow > expireAt.Value) throw new EntitlementVerificationException("offline_expired", "权益已过期", "entitlement_expired");
            }
            // Reached only after all structural and time checks, so inactive is reported only for
            // an envelope that is otherwise well formed and current.
            if (!active) throw Error("inactive", "权益未激活");

            // The payload is deep-cloned, so changes to the result do not reach the caller's
            // envelope. SubjectId is the expected value, which the subject check has already shown
            // to be equal.
            return new EntitlementVerificationResult
            {
                Payload = (JObject)payload.DeepClone(), KeyId = keyId, SubjectId = expectedSubjectId, Product = product,
                EntitlementVersion = entitlementVersion, Active = active, Lifetime = lifetime,
                IssuedAtUtc = issuedAt, NotBeforeUtc = notBefore, ValidUntilUtc = validUntil, ExpireAtUtc = expireAt
            };
        }

        /// <summary>
        /// Rejects with bad_payload whatever code the caller would otherwise use, including for the
        /// envelope and header objects.
        /// </summary>
        private static void RequireOnly(JObject value, params string[] names)
        {
            var allowed = new HashSet<string>(names, StringComparer.Ordinal);
            foreach (var property in value.Properties()) if (!allowed.Contains(property.Name)) throw Error("bad_payload", "出现未知字段：" + property.Name);
        }

        /// <summary>
        /// The empty string counts as missing, so the required strings are all at least one
        /// character long.
        /// </summary>
        private static string RequiredString(JObject value, string name, string code)
        {
            var token = value[name];
            if (token == null || token.Type != JTokenType.String || string.IsNullOrEmpty(token.Value<string>())) throw Error(code, name + " 必须是非空字符串");
            return token.Value<string>();
        }

        private static bool RequiredBoolean(JObject value, string name)
        {
            var token = value[name]; if (token == null || token.Type != JTokenType.Boolean) throw Error("bad_payload", name + " 必须是布尔值");
            return token.Value<bool>();
        }

        private static long RequiredInteger(JObject value, string name, string code)
        {
            var token = value[name]; if (token == null || token.Type != JTokenType.Integer) throw Error(code, name + " 必须是整数");
            // Integer tokens too large for a long fail the conversion and are reported under the
            // caller's error code.
            try { return token.Value<long>(); } catch (Exception cause) { throw Error(code, name + " 超出整数范围", cause); }
        }

        private static DateTime RequiredUtc(JObject value, string name) => ParseUtc(RequiredString(value, name, "bad_payload"), name);

        private static DateTime ParseUtc(string value, string field)
        {
            // Only the pattern yyyy-MM-ddTHH:mm:ssZ matches. Fractional seconds, numeric offsets
            // and lowercase z all fail the exact parse.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                throw Error("bad_payload", field + " 必须是 UTC RFC3339 秒精度 Z 时间");
            // AssumeUniversal with AdjustToUniversal already gives a UTC value. SpecifyKind just
            // fixes Kind as Utc for the comparisons with utcNow.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        private static EntitlementVerificationException Error(string code, string message) => new EntitlementVerificationException(code, message);
        private static EntitlementVerificationException Error(string code, string message, Exception inner) => new EntitlementVerificationException(code, message, inner);
    }

    /// <summary>
    /// JCS 等价规范化：禁止浮点数；键按 UTF-16 code unit 序排序；只转义 ECMAScript JSON.stringify 规定的字符。
    /// </summary>
    public static class JcsCanonicalizer
    {
        /// <summary>
        /// This is 2^53 − 1, the largest integer a JSON number in ECMAScript holds exactly.
        /// </summary>
        private const long MaxSafeInteger = 9007199254740991L;

        public static JToken ParseStrict(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            try
            {
                // DateParseHandling.None keeps date-like text as strings, so timestamps keep their
                // exact characters. Floats are read as decimal, so they are reported as Float
                // tokens and never rounded to a double.
                using (var stringReader = new System.IO.StringReader(json))
                using (var reader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                {
                    // A repeated property name is an error. Without this, a later value would
                    // silently replace an earlier one that the signer may have seen.
                    var value = JToken.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        CommentHandling = CommentHandling.Ignore,
                        LineInfoHandling = LineInfoHandling.Ignore
                    });
                    // Any token left after the root value makes the input invalid. Newtonsoft's
                    // own complaint about extra text is also a JsonException, so it is converted
                    // below.
                    if (reader.Read()) throw new JcsException("JSON 根值后存在多余内容");
                    return value;
                }
            }
            catch (JcsException) { throw; }
            catch (JsonException cause) { throw new JcsException("JSON 解析失败", cause); }
        }

        public static byte[] Canonicalize(JToken value)
        {
            // No byte order mark is written. The encoder throws on invalid UTF-16, but WriteString
            // escapes lone surrogates, so well-formed text reaches it.
            var utf8 = new UTF8Encoding(false, true);
            return utf8.GetBytes(CanonicalText(value));
        }

        public static string CanonicalText(JToken value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var output = new StringBuilder();
            Write(value, output);
            return output.ToString();
        }

        private static void Write(JToken value, StringBuilder output)
        {
            switch (value.Type)
            {
                case JTokenType.Null: output.Append("null"); break;
                case JTokenType.Boolean: output.Append(value.Value<bool>() ? "true" : "false"); break;
                case JTokenType.Integer:
                    // Reading as long means a BigInteger token throws a conversion error here, not
                    // a JcsException.
                    long number = value.Value<long>();
                    // For example, 9007199254740991 is written as it is, while 9007199254740992 is
                    // rejected.
                    if (number < -MaxSafeInteger || number > MaxSafeInteger) throw new JcsException("整数超出 ECMAScript 安全范围");
                    output.Append(number.ToString(CultureInfo.InvariantCulture));
                    break;
                case JTokenType.String: WriteString(value.Value<string>(), output); break;
                case JTokenType.Array:
                    output.Append('[');
                    bool first = true; foreach (var item in (JArray)value) { if (!first) output.Append(','); first = false; Write(item, output); }
                    output.Append(']');
                    break;
                case JTokenType.Object:
                    output.Append('{');
                    bool firstField = true;
                    // Sorts by UTF-16 code units, for example "Z" before "a" and "payload" before
                    // "protected". The source property order therefore does not affect the bytes.
                    foreach (var property in ((JObject)value).Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        if (!firstField) output.Append(','); firstField = false;
                        WriteString(property.Name, output); output.Append(':'); Write(property.Value, output);
                    }
                    output.Append('}');
                    break;
                // Refusing floats avoids having to reproduce ECMAScript's number-to-text rules, so
                // every number has one spelling.
                case JTokenType.Float:
                    throw new JcsException("权益协议不允许浮点数");
                default:
                    throw new JcsException("权益协议不支持 JSON 类型：" + value.Type);
            }
        }

        private static void WriteString(string value, StringBuilder output)
        {
            output.Append('"');
            // Characters from 0x7F upward and valid non-ASCII text pass through unescaped. Only
            // quote, backslash, controls below 0x20 and lone surrogates change.
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                switch (ch)
                {
                    case '"': output.Append("\\\""); continue;
                    case '\\': output.Append("\\\\"); continue;
                    case '\b': output.Append("\\b"); continue;
                    case '\t': output.Append("\\t"); continue;
                    case '\n': output.Append("\\n"); continue;
                    case '\f': output.Append("\\f"); continue;
                    case '\r': output.Append("\\r"); continue;
                }
                // 其余控制字符与孤立代理项输出 \uXXXX 转义。
                if (ch < 0x20 || (char.IsSurrogate(ch) && (!char.IsHighSurrogate(ch) || i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))))
                {
                    output.Append("\\u"); output.Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    // 有效代理对和其他字符原样输出。
                    output.Append(ch); if (char.IsHighSurrogate(ch)) output.Append(value[++i]);
                }
            }
            // Strings are always wrapped in quotes, even when empty, which gives "".
            output.Append('"');
        }
    }

    /// <summary>严格解析或规范化失败。</summary>
    public sealed class JcsException : Exception
    {
        public JcsException(string message) : base(message) { }
        public JcsException(string message, Exception innerException) : base(message, innerException) { }
    }
}
