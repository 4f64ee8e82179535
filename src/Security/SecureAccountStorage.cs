/*
 * Keeps the login token, a signed entitlement envelope, and per-user, per-product verification
 * state in the SqliteStore section. Each value is encrypted with Windows DPAPI for the current
 * user and stored as "dpapi:v1:" plus Base64. VerifyAndCommit reads that state to get the version
 * high-water mark and last trusted time. It passes the mark to EntitlementVerifier and writes new
 * state back only after verification succeeds. Reads that meet damaged or undecryptable data throw
 * CryptographicException and do not return defaults.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using RalbeTra.Storage;

namespace RalbeTra.Security
{
    /// <summary>
    /// 账号敏感数据经 DPAPI CurrentUser 保护后写入存储；旧明文 token 在迁移后清除。
    /// </summary>
    public sealed class SecureAccountStorage
    {
        public const string Section = "Ixtara.Security";
        public const string ProtectedTokenKey = "TokenDpapiV1";
        public const string EntitlementStateKey = "EntitlementStateDpapiV1";
        public const string SignedCacheKey = "SignedEntitlementDpapiV1";
        public const string SignedModeKey = "SignedModeV1";
        /// <summary>
        /// Passed to every DPAPI protect and unprotect call here. Data protected with any other
        /// entropy, or by another Windows user, fails to decrypt.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalbeTra.Security.v1");
        /// <summary>
        /// Clock slack allowed before VerifyAndCommit treats the current time as rolled back.
        /// </summary>
        private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Decrypted form of one state record. LastTrustedUtc is kept as UTC ticks in the stored
        /// JSON.
        /// </summary>
        private sealed class StoredEntitlementState
        {
            public string SubjectId;
            public string Product;
            public long HighestVersion;
            public DateTime LastTrustedUtc;
        }

        private readonly SqliteStore _store;
        public SecureAccountStorage(SqliteStore store) => _store = store ?? throw new ArgumentNullException(nameof(store));

        /// <summary>读取受保护 token；若只有旧明文键，则迁移并回读校验后清空旧键。</summary>
        public string ReadTokenMigrating(string legacySection, string legacyKey)
        {
            // When protected data is present, it wins and the legacy key is never read again.
            string protectedValue = _store.GetKey(Section, ProtectedTokenKey, "");
            if (!string.IsNullOrEmpty(protectedValue)) return UnprotectString(protectedValue);
            string legacy = _store.GetKey(legacySection, legacyKey, "");
            if (string.IsNullOrEmpty(legacy)) return "";
            // The legacy value is cleared only after the protected copy reads back equal. If
            // protection or read-back fails, the plaintext is kept and the call throws.
            WriteToken(legacy);
            if (!FixedTimeEquals(ReadToken(), legacy)) throw new CryptographicException("DPAPI token 迁移回读校验失败");
            // The legacy key is emptied, not removed, which GetKey then reports as absent.
            _store.SetKey(legacySection, legacyKey, "");
            return legacy;
        }

        public string ReadToken()
        {
            string protectedValue = _store.GetKey(Section, ProtectedTokenKey, "");
            return string.IsNullOrEmpty(protectedValue) ? "" : UnprotectString(protectedValue);
        }

        public void WriteToken(string token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            _store.SetKey(Section, ProtectedTokenKey, ProtectString(token));
        }

        public void ClearToken() => _store.SetKey(Section, ProtectedTokenKey, "");

        /// <summary>
        /// Only the exact string "1" counts as on. An empty or any other value means off.
        /// </summary>
        public bool SignedMode => _store.GetKey(Section, SignedModeKey, "") == "1";

        /// <summary>
        /// 以 DPAPI 保护保存服务端签名权益原文及其 subject/product，并开启签名模式。
        /// </summary>
        public void WriteSignedCache(string envelopeJson, string subjectId, string product)
        {
            if (string.IsNullOrEmpty(envelopeJson)) throw new ArgumentException("envelope 不能为空", nameof(envelopeJson));
            // The envelope is stored as a JSON string value, not a parsed object, so its exact
            // original text is returned later for strict verification.
            var wrapper = new Newtonsoft.Json.Linq.JObject
            {
                ["envelope"] = envelopeJson,
                ["subject_id"] = subjectId,
                ["product"] = product
            };
            // The cache is written before the mode flag, so the mode is never on with no cache
            // stored.
            _store.SetKey(Section, SignedCacheKey, ProtectString(wrapper.ToString(Newtonsoft.Json.Formatting.None)));
            _store.SetKey(Section, SignedModeKey, "1");
        }

        public bool TryReadSignedCache(out string envelopeJson, out string subjectId, out string product)
        {
            envelopeJson = subjectId = product = "";
            string protectedValue = _store.GetKey(Section, SignedCacheKey, "");
            // Returns false when nothing is stored. It also returns false below if any field is
            // empty or was stored as null.
            if (string.IsNullOrEmpty(protectedValue)) return false;
            try
            {
                var wrapper = Newtonsoft.Json.Linq.JObject.Parse(UnprotectString(protectedValue));
                envelopeJson = wrapper.Value<string>("envelope") ?? "";
                subjectId = wrapper.Value<string>("subject_id") ?? "";
                product = wrapper.Value<string>("product") ?? "";
                return envelopeJson.Length > 0 && subjectId.Length > 0 && product.Length > 0;
            }
            catch (Exception cause) { throw new CryptographicException("DPAPI 签名权益缓存损坏", cause); }
        }

        public void ClearSignedCache()
        {
            // Clears both keys, so SignedMode reads false afterwards.
            _store.SetKey(Section, SignedCacheKey, "");
            _store.SetKey(Section, SignedModeKey, "");
        }

        /// <summary>
        /// 客户端验证 + 持久化入口。高水位按 user_id/product 隔离；时钟回拨超过容忍窗时拒绝，
        /// 确保 envelope 未过期时也不能通过系统时间回退复活已记录的退款/到期状态。
        /// </summary>
        public EntitlementVerificationResult VerifyAndCommit(EntitlementVerifier verifier,
            string envelopeJson, string expectedSubjectId, string expectedProduct, DateTime utcNow)
        {
            if (verifier == null) throw new ArgumentNullException(nameof(verifier));
            // State is keyed by a hash of product and subject. Empty ids therefore throw
            // ArgumentException here, before any verification.
            var state = ReadEntitlementState(expectedSubjectId, expectedProduct);
            // The decrypted record must also name the same subject and product. If it does not,
            // the record is ignored and the mark starts at 0.
            bool sameIdentity = state != null &&
                string.Equals(state.SubjectId, expectedSubjectId, StringComparison.Ordinal) &&
                string.Equals(state.Product, expectedProduct, StringComparison.Ordinal);
            long highest = sameIdentity ? state.HighestVersion : 0;
            // For example, with a last trusted time of 12:00, a utcNow of 11:56 passes, while
            // 11:54 is rejected as clock_rollback.
            if (sameIdentity && utcNow < state.LastTrustedUtc - ClockRollbackTolerance)
                throw new EntitlementVerificationException("clock_rollback", "本机时间早于已记录的可信时间");

            // If verification throws, no state is written, so a rejected envelope never moves the
            // high-water mark or trusted time.
            var result = verifier.Verify(envelopeJson, expectedSubjectId, expectedProduct, highest, utcNow);
            // The trusted time only moves forward: it is the latest of utcNow, the stored value
            // and the envelope's issued_at.
            DateTime trusted = utcNow;
            if (sameIdentity && state.LastTrustedUtc > trusted) trusted = state.LastTrustedUtc;
            if (result.IssuedAtUtc > trusted) trusted = result.IssuedAtUtc;
            WriteEntitlementState(new StoredEntitlementState
            {
                SubjectId = expectedSubjectId,
                Product = expectedProduct,
                HighestVersion = Math.Max(highest, result.EntitlementVersion),
                LastTrustedUtc = trusted
            });
            return result;
        }

        public void ClearEntitlementState(string subjectId, string product)
            => _store.SetKey(Section, StateKey(subjectId, product), "");

        private StoredEntitlementState ReadEntitlementState(string expectedSubjectId, string expectedProduct)
        {
            // An empty stored value means no state yet, and null is returned instead of an error.
            string protectedValue = _store.GetKey(Section, StateKey(expectedSubjectId, expectedProduct), "");
            if (string.IsNullOrEmpty(protectedValue)) return null;
            try {
                var value = Newtonsoft.Json.Linq.JObject.Parse(UnprotectString(protectedValue));
                string subject = value.Value<string>("subject_id"), product = value.Value<string>("product");
                long? highest = value.Value<long?>("highest_version"), ticks = value.Value<long?>("last_trusted_utc_ticks");
                // A negative or missing mark, or missing ticks, counts as corruption, not as a
                // fresh start.
                if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(product) || highest == null || highest < 0 || ticks == null)
                    throw new CryptographicException("DPAPI 权益状态字段不完整");
                return new StoredEntitlementState { SubjectId = subject, Product = product,
                    HighestVersion = highest.Value, LastTrustedUtc = new DateTime(ticks.Value, DateTimeKind.Utc) };
            }
            catch (CryptographicException) { throw; }
            catch (Exception cause) { throw new CryptographicException("DPAPI 权益状态损坏", cause); }
        }

        private void WriteEntitlementState(StoredEntitlementState state)
        {
            var value = new Newtonsoft.Json.Linq.JObject
            {
                ["subject_id"] = state.SubjectId, ["product"] = state.Product,
                ["highest_version"] = state.HighestVersion, ["last_trusted_utc_ticks"] = state.LastTrustedUtc.Ticks
            };
            _store.SetKey(Section, StateKey(state.SubjectId, state.Product), ProtectString(value.ToString(Newtonsoft.Json.Formatting.None)));
        }

        /// <summary>
        /// The key holds only a hash, so the subject and product ids do not appear in key names.
        /// </summary>
        private static string StateKey(string subjectId, string product)
        {
            if (string.IsNullOrEmpty(subjectId)) throw new ArgumentException("subjectId 不能为空", nameof(subjectId));
            if (string.IsNullOrEmpty(product)) throw new ArgumentException("product 不能为空", nameof(product));
            // The newline separator keeps different splits of the same characters from producing
            // the same input.
            byte[] bytes = Encoding.UTF8.GetBytes(product + "\n" + subjectId);
            // Produces URL-safe Base64 with the padding removed. A 32-byte SHA-256 digest becomes
            // 43 characters after the single '=' is dropped.
            try { using (var sha = SHA256.Create())
                return EntitlementStateKey + "." + Convert.ToBase64String(sha.ComputeHash(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        private static string ProtectString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // The plaintext buffer is zeroed in finally, whether or not protection succeeds.
            try { return "dpapi:v1:" + Convert.ToBase64String(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        private static string UnprotectString(string value)
        {
            // Values without the v1 prefix are rejected before decryption.
            if (!value.StartsWith("dpapi:v1:", StringComparison.Ordinal)) throw new CryptographicException("DPAPI 数据版本不受支持");
            byte[] protectedBytes;
            try { protectedBytes = Convert.FromBase64String(value.Substring("dpapi:v1:".Length)); }
            catch (FormatException cause) { throw new CryptographicException("DPAPI 数据 Base64 损坏", cause); }
            // DPAPI throws CryptographicException when the data belongs to another user or was
            // protected with different entropy.
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // Strict decoding throws on invalid UTF-8, so damaged bytes never become a silently
            // altered string.
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Compares two strings as UTF-8 with work set by the longer one, not stopping at the first
        /// difference. Null counts as empty.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            byte[] a = Encoding.UTF8.GetBytes(left ?? ""), b = Encoding.UTF8.GetBytes(right ?? "");
            // Any length difference alone makes the result false. For example, "ab" against "abc"
            // gives 2 XOR 3 = 1.
            int diff = a.Length ^ b.Length;
            int max = Math.Max(a.Length, b.Length);
            // The shorter array is padded with zeros, so every byte position up to the longer
            // length is visited.
            for (int i = 0; i < max; i++) diff |= (i < a.Length ? a[i] : (byte)0) ^ (i < b.Length ? b[i] : (byte)0);
            Array.Clear(a, 0, a.Length); Array.Clear(b, 0, b.Length);
            return diff == 0;
        }
    }
}
