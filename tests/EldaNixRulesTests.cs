/*
 * Checks the plugin's configuration rules, its request signing and its loading of an approved plan
 * file, with xUnit facts that need no host. Configs are built through the Parse helper from a
 * complete base object, so each case changes only the keys it names. The signing fact computes the
 * HMAC itself and then steps the signer's timestamp counter, which keeps its state between calls.
 * The plan fact writes a real temporary file and hashes its bytes, so the approved SHA-256 matches
 * what LoadApproved reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using EldaNix;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class EldaNixRulesTests
    {
        /// <summary>
        /// Starts from a config that holds every required key and a fresh organization id, then
        /// overlays the extra keys. Merge replaces a base value when the same key is given, so each
        /// case can break a single field.
        /// </summary>
        private static PluginConfig Parse(JObject extra)
        {
            var config = new JObject { ["keyId"] = "k", ["secret"] = "s", ["baseUrl"] = "http://127.0.0.1:3000", ["organizationId"] = Guid.NewGuid().ToString() };
            config.Merge(extra);
            return PluginConfig.Parse(config.ToString(), "test.json");
        }

        [Fact]
        public void Config_is_shadow_unless_live_and_refuses_unsafe_values()
        {
            // A missing mode and an unknown mode both leave the config in shadow mode. Only a live
            // value turns shadow mode off, and here that value is padded and upper-case.
            Assert.True(Parse(new JObject()).IsShadowMode);
            Assert.True(Parse(new JObject { ["mode"] = "Turbo" }).IsShadowMode);
            var live = Parse(new JObject { ["mode"] = " LIVE ", ["discountTypeId"] = "70000000-0000-0000-0000-000000000002" });
            Assert.False(live.IsShadowMode);
            Assert.Equal(new Guid("70000000-0000-0000-0000-000000000002"), live.DiscountTypeGuid);

            // A config that holds only the key id is refused outright, without the base values.
            Assert.Throws<InvalidOperationException>(() => PluginConfig.Parse("{\"keyId\":\"k\"}", "test.json"));
            // Each object breaks one rule on top of the valid base, and every one must throw: a
            // blank secret, an empty organization id, plain http to a non-loopback host,
            // credentials in the URL, a card prefix list, auto-execute without the executor, all
            // three executor switches at once, and a relative plan path.
            foreach (var bad in new[]
            {
                new JObject { ["secret"] = " " },
                new JObject { ["organizationId"] = Guid.Empty.ToString() },
                new JObject { ["baseUrl"] = "http://loyalty.example.com" },
                new JObject { ["baseUrl"] = "https://user:pw@loyalty.example.com" },
                new JObject { ["loyaltyCardPrefixes"] = new JArray("77") },
                new JObject { ["g8AutoExecute"] = true },
                new JObject { ["g8ExecutorEnabled"] = true, ["g8AutoExecute"] = true, ["g8CoordinatorEnabled"] = true, ["g8ApprovedRunId"] = Guid.NewGuid().ToString(), ["g8ApprovedPlanSha256"] = new string('a', 64), ["g8PlanPath"] = "/tmp/plan.json" },
                new JObject { ["g8ExecutorEnabled"] = true, ["g8ApprovedRunId"] = Guid.NewGuid().ToString(), ["g8ApprovedPlanSha256"] = new string('a', 64), ["g8PlanPath"] = "plan.json" },
            })
                Assert.Throws<InvalidOperationException>(() => Parse(bad));
        }

        [Fact]
        public void Signature_covers_timestamp_and_body_and_timestamps_only_move_forward()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/x");
            new HmacSigner("key", "secret").SignRequest(request, "{\"a\":1}");
            string ts = request.Headers.GetValues("X-Telmedex-Timestamp").Single();
            // The expected signature is "sha256=" followed by lower-case hex of HMAC-SHA256. It is
            // keyed by the secret and computed over the timestamp header, a dot and the exact
            // body.
            string expected = "sha256=" + BitConverter.ToString(new HMACSHA256(Encoding.UTF8.GetBytes("secret"))
                .ComputeHash(Encoding.UTF8.GetBytes(ts + ".{\"a\":1}"))).Replace("-", "").ToLowerInvariant();
            Assert.Equal(expected, request.Headers.GetValues("X-Telmedex-Signature").Single());
            Assert.Equal("key", request.Headers.GetValues("X-Telmedex-Key").Single());

            // Adding 10 puts now past any value the signer has issued, so the next call returns it
            // unchanged. Asking for now again then yields now+1. A step back of 500 ms still
            // yields now+2, but a step back of 5000 ms is returned as given.
            long now = HmacSigner.NextTimestampMs(long.Parse(ts)) + 10;
            Assert.Equal(now, HmacSigner.NextTimestampMs(now));
            Assert.Equal(now + 1, HmacSigner.NextTimestampMs(now));
            Assert.Equal(now + 2, HmacSigner.NextTimestampMs(now - 500));
            Assert.Equal(now - 5000, HmacSigner.NextTimestampMs(now - 5000));
        }

        [Fact]
        public void G8_plan_is_read_only_with_the_approved_hash_and_run()
        {
            var runId = Guid.NewGuid();
            var path = Path.Combine(Path.GetTempPath(), "g8-plan-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, new JObject
            {
                ["runId"] = runId.ToString(), ["terminalGroup"] = new JObject { ["id"] = Guid.NewGuid() }, ["table"] = new JObject { ["id"] = Guid.NewGuid(), ["number"] = 1 },
                ["orderType"] = new JObject { ["id"] = Guid.NewGuid() }, ["product"] = new JObject { ["id"] = Guid.NewGuid(), ["quantity"] = 1, ["unitPriceKopecks"] = 100 },
                ["paymentType"] = new JObject { ["id"] = Guid.NewGuid() }, ["guest"] = new JObject { ["phone"] = "+79001234567" }
            }.ToString());
            // The approved hash is given in upper case while LoadApproved reports it in lower
            // case, so the comparison ignores case.
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToUpperInvariant();
            PluginConfig Config(Guid run, string sha) => Parse(new JObject { ["g8ExecutorEnabled"] = true, ["g8ApprovedRunId"] = run.ToString(), ["g8ApprovedPlanSha256"] = sha, ["g8PlanPath"] = path });

            Assert.Equal(hash.ToLowerInvariant(), G8ExecutionPlan.LoadApproved(path, Config(runId, hash)).PlanSha256);
            // A hash that differs from the file's is refused with a message that names SHA-256. A
            // different run id is refused with a message that names the run id.
            Assert.Contains("SHA-256", Assert.Throws<InvalidOperationException>(() => G8ExecutionPlan.LoadApproved(path, Config(runId, new string('0', 64)))).Message);
            Assert.Contains("run id", Assert.Throws<InvalidOperationException>(() => G8ExecutionPlan.LoadApproved(path, Config(Guid.NewGuid(), hash))).Message);
            // A hash and the same hash without its first character compare unequal.
            Assert.False(G8CashSessionPlan.FixedEquals(hash, hash.Substring(1)));
        }
    }
}
