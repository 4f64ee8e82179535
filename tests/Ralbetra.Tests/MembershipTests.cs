/*
 * Checks the membership client against the local service, and the entitlement verifier and
 * canonical JSON rules. Each failure is expected with its own status, code or exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalbeTra.Membership;
using RalbeTra.Security;
using Xunit;

namespace Ralbetra.Tests
{
    public class MembershipTests
    {
        [Fact]
        public async Task WechatScanReachesTheLicenceRefusalAndStaysLoggedOut()
        {
            using (var s = new Service())
            {
                var client = new MembershipClient(s.Store);
                var ct = CancellationToken.None;
                // As MembershipWindow drives it: QR code, poll, exchange, commit.
                string scene = (string)(await client.CreateWechatQrAsync(true, ct))["scene"];
                Assert.Equal("invalid", (string)(await client.PollWechatAsync("nope", ct))["status"]);
                // The local service binds a ticket to a scene as soon as the QR code is made, so
                // polling reports bound at once.
                var poll = await client.PollWechatAsync(scene, ct);
                Assert.Equal("bound", (string)poll["status"]);

                // The local service's exchange issues a token, so this 403 can only come from the
                // entitlement request that follows. After it the client must not keep the login.
                var refused = await Assert.ThrowsAsync<ApiException>(() => client.ExchangeWechatAsync((string)poll["ticket"], ct));
                Assert.Equal(403, refused.Status);
                Assert.False(client.LoggedIn);
                string reason;
                Assert.False(client.CanReadCached(out reason));
                Assert.Equal("未登录，不能继续翻页", reason);
                // The ticket was used up by the refused exchange.
                Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => client.ExchangeWechatAsync((string)poll["ticket"], ct))).Status);
            }
        }

        [Fact]
        public void StoredTokenWithoutEntitlementStillRefusesAndLogoutClearsIt()
        {
            using (var s = new Service())
            {
                var client = new MembershipClient(s.Store);
                // A saved token alone makes LoggedIn true, yet reading still needs the signed
                // entitlement cache.
                client.SaveToken("stored-token");
                Assert.True(client.LoggedIn);
                string reason;
                Assert.False(client.CanReadCached(out reason));
                Assert.Equal("签名权益缓存缺失，需要联网刷新", reason);
                client.Logout();
                // A fresh client on the same store is logged out, so Logout removed the token from
                // the store and not just from this instance.
                Assert.False(new MembershipClient(s.Store).LoggedIn);
            }
        }
    }

    public class EntitlementRuleTests
    {
        private static string Code(string envelope)
        {
            var verifier = new EntitlementVerifier(new EntitlementKeyRing().Add("k1", Convert.ToBase64String(new byte[32])));
            // Every envelope passed here must fail; a key ring holding only k1 makes k9 unknown.
            return Assert.Throws<EntitlementVerificationException>(() => verifier.Verify(envelope, "u1", "reading", 0, DateTime.UtcNow)).Code;
        }

        [Fact]
        public void VerifierRejectsEachBrokenEnvelopeWithItsCode()
        {
            Assert.Equal("unknown_key", Code("{\"protected\":{\"alg\":\"Ed25519\",\"key_id\":\"k9\"},\"payload\":{},\"signature\":\"AA==\"}"));
            Assert.Equal("malformed_envelope", Code("{\"protected\":"));
            Assert.Equal("malformed_envelope", Code("[]"));
            // This envelope's signature is also wrong, yet the extra top-level member is what gets
            // reported, so the envelope's shape is checked before its signature.
            Assert.Equal("bad_payload", Code("{\"protected\":{\"alg\":\"Ed25519\",\"key_id\":\"k1\"},\"payload\":{},\"signature\":\"AA==\",\"extra\":1}"));
            Assert.Equal("bad_signature", Code("{\"protected\":{\"alg\":\"Ed25519\",\"key_id\":\"k1\"},\"payload\":{},\"signature\":\"AAAA\"}"));
        }

        [Fact]
        public void CanonicalFormSortsOrdinallyEscapesAndRejectsWhatTheProtocolForbids()
        {
            // Keys sort by ordinal code units at every nesting level, so "B" precedes "a" and "é"
            // comes last.
            Assert.Equal("{\"B\":[false],\"a\":{\"c\":null,\"d\":\"x\"},\"b\":1,\"é\":true}",
                JcsCanonicalizer.CanonicalText(JcsCanonicalizer.ParseStrict("{\"b\":1,\"é\":true,\"a\":{\"d\":\"x\",\"c\":null},\"B\":[false]}")));
            Assert.Equal("\"\\\"\\\\\\b\\t\\n\\f\\r\\u0001/é\\ud800\"",
                JcsCanonicalizer.CanonicalText(new Newtonsoft.Json.Linq.JValue("\"\\\b\t\n\f\r\u0001/é\ud800")));
            // ParseStrict accepts 1.5, but canonical text refuses a non-integer number.
            Assert.Throws<JcsException>(() => JcsCanonicalizer.CanonicalText(JcsCanonicalizer.ParseStrict("{\"a\":1.5}")));
            Assert.Throws<JcsException>(() => JcsCanonicalizer.ParseStrict("{\"a\":1,\"a\":2}"));
            Assert.Throws<JcsException>(() => JcsCanonicalizer.ParseStrict("{} {}"));
        }
    }
}
