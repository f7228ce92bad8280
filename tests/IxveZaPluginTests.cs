/*
 * Runs the whole plugin end to end. A DeliveryBackendServer listens on a free local port, the
 * plugin reads a config file placed beside its assembly, and orders flow from the server's queue
 * into the FrontHost state. Each fact gets its own instance, so the port, journal directory and
 * host state are fresh. The config file is deleted before and after each fact so that a leftover
 * file cannot enable the plugin. StartActive starts the server once per fact and rewrites the
 * config, so several plugin lifetimes in one fact share the server and the journal, which is how
 * restarts are tested.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeliveryBackend;
using FrontHost;
using IxveZa.Core;
using IxveZa.Front;
using IxveZa.Infrastructure;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Backend.Tests
{
    [Collection("FrontHost")]
    public sealed class IxveZaPluginTests : IDisposable
    {
        internal const string GroupId = "10000000-0000-0000-0000-000000000001";
        /// <summary>
        /// The plugin reads its config from this path beside its assembly.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(IxveZaPlugin).Assembly.Location), "ixveza-config.json");
        private readonly CapturingLog log = new CapturingLog();
        private readonly HostState host;
        private readonly int port = Harness.FreePort();
        /// <summary>
        /// This directory is fresh for each fact. It is reused across plugin restarts within a
        /// fact, so later runs see earlier journal records.
        /// </summary>
        private readonly string journal = Harness.TempDirectory("ixveza-journal");
        /// <summary>
        /// The server is created lazily by StartActive and disposed with the fact.
        /// </summary>
        private DeliveryBackendServer backend;

        public IxveZaPluginTests()
        {
            host = Harness.StartHost(log);
            File.Delete(ConfigPath);
        }

        public void Dispose()
        {
            File.Delete(ConfigPath);
            backend?.Dispose();
        }

        /// <summary>
        /// Builds a claimed order whose totals agree with the host. Products at 2 x 500 plus the 50
        /// modifier make 1050; adding the 150 fee and taking off the 200 discount gives 1000. The
        /// default 500 cash and 500 online payments cover that total, and any other cashMinor
        /// misses it.
        /// </summary>
        internal static JObject Order(long cashMinor = 50000, string street = "Ленина")
        {
            return JObject.Parse(@"{
              ""id"": """ + Guid.NewGuid() + @""", ""eventId"": """ + Guid.NewGuid() + @""", ""tenantId"": """ + Guid.NewGuid() + @""",
              ""organizationId"": """ + Guid.NewGuid() + @""", ""source"": ""website"", ""externalOrderId"": ""site-1"",
              ""iikoOrderId"": """ + Guid.NewGuid() + @""", ""iikoDeliveryId"": """ + Guid.NewGuid() + @""", ""deliveryNumber"": 1001,
              ""creationTime"": """ + DateTime.UtcNow.ToString("o") + @""", ""expectedDeliveryTime"": """ + DateTime.UtcNow.AddHours(1).ToString("o") + @""",
              ""phone"": ""+79001234567"", ""address"": { ""street"": """ + street + @""", ""house"": ""1"" },
              ""orderTypeId"": ""30000000-0000-0000-0000-000000000001"", ""operatorUserId"": ""20000000-0000-0000-0000-000000000001"",
              ""client"": { ""id"": """ + Guid.NewGuid() + @""", ""name"": ""Иван"", ""phone"": ""+79001234567"" },
              ""guest"": { ""id"": """ + Guid.NewGuid() + @""", ""name"": ""Иван"" },
              ""products"": [ { ""itemId"": """ + Guid.NewGuid() + @""", ""productId"": ""50000000-0000-0000-0000-000000000001"", ""amount"": 2, ""predefinedPrice"": 500,
                ""modifiers"": [ { ""itemId"": """ + Guid.NewGuid() + @""", ""productId"": ""50000000-0000-0000-0000-000000000003"", ""productGroupId"": ""40000000-0000-0000-0000-000000000001"", ""amount"": 1, ""predefinedPrice"": 50 } ] } ],
              ""externalNumber"": ""S-1"", ""originName"": ""website"", ""publicExternalData"": [ { ""key"": ""site.order"", ""value"": ""1"" } ],
              ""payment"": { ""method"": ""cash"", ""code"": ""CASH"", ""amountMinor"": " + cashMinor + @" },
              ""payments"": [ { ""code"": ""CASH"", ""amountMinor"": " + cashMinor + @" }, { ""code"": ""ONLINE"", ""amountMinor"": 50000 } ],
              ""discounts"": [ { ""discountTypeId"": ""70000000-0000-0000-0000-000000000001"", ""sumMinor"": 20000 } ],
              ""giftLines"": [ { ""iikoProductId"": ""50000000-0000-0000-0000-000000000005"", ""amount"": 1 } ],
              ""deliveryFeeLine"": { ""iikoProductId"": ""50000000-0000-0000-0000-000000000004"", ""priceMinor"": 15000 } }");
        }

        /// <summary>
        /// Backend section of the plugin config. Its values match the options the restart fact
        /// gives its own client.
        /// </summary>
        internal static JObject BackendConfig(int port)
        {
            return new JObject
            {
                ["BaseUrl"] = "http://127.0.0.1:" + port, ["ApiKey"] = "key", ["Secret"] = "secret",
                ["NodeId"] = "d0000000-0000-0000-0000-000000000001", ["TerminalGroupId"] = GroupId,
                ["ExternalPointId"] = "point-1", ["OrganizationId"] = "org-1"
            };
        }

        private void WriteConfig(JObject config) { File.WriteAllText(ConfigPath, config.ToString()); }

        private IxveZaPlugin StartActive()
        {
            if (backend == null)
            {
                backend = new DeliveryBackendServer(port, "key", "secret");
                backend.Start();
            }
            // PollSeconds of 1 lets a fact see a claim within about a second. The payment codes
            // and cancel cause are host ids, and the journal directory belongs to this fact alone.
            WriteConfig(new JObject
            {
                ["Enabled"] = true, ["PollSeconds"] = 1, ["HostTerminalGroupId"] = GroupId,
                ["HostTerminalId"] = "10000000-0000-0000-0000-000000000002", ["Backend"] = BackendConfig(port),
                ["PaymentTypeCodes"] = new JObject { ["CASH"] = "60000000-0000-0000-0000-000000000001", ["ONLINE"] = "60000000-0000-0000-0000-000000000003" },
                ["JournalDirectory"] = journal, ["CancelCauseId"] = "c0000000-0000-0000-0000-000000000001"
            });
            // The plugin is constructed only after the file is written, because it reads the
            // config when constructed.
            return new IxveZaPlugin();
        }

        private DeliveryBackendServer.QueuedOrder Created(JObject order)
        {
            var queued = backend.Queue(order.ToString());
            // Waits until the server has recorded created_verified for this order, failing after
            // 15 seconds.
            Harness.Until(() => queued.LastState == "created_verified");
            return queued;
        }

        [Fact]
        public void J1_without_config_nothing_starts()
        {
            // With the config file deleted, construction logs the safe-install gate message and
            // creates nothing.
            using (new IxveZaPlugin())
                Assert.True(log.Has("IxveZa: disabled by safe-install gate"));
            Assert.Empty(host.Orders);
        }

        [Fact]
        public void J2_diagnostics_prints_a_preflight_line_per_check_and_a_summary()
        {
            // A diagnostics-only config: it has no Enabled flag and no backend, just the ids and
            // one product for the preflight checks.
            WriteConfig(JObject.Parse(@"{ ""HostTerminalGroupId"": """ + GroupId + @""", ""HostTerminalId"": ""10000000-0000-0000-0000-000000000002"",
                ""Diagnostics"": { ""Enabled"": true, ""OrderTypeId"": ""30000000-0000-0000-0000-000000000001"", ""OperatorUserId"": ""20000000-0000-0000-0000-000000000002"",
                ""Items"": [ { ""ProductId"": ""50000000-0000-0000-0000-000000000001"" } ] } }"));
            using (new IxveZaPlugin()) { }

            // Five checks run. The operator user id given here fails its check, so the summary
            // reports four passed, one failed, and mapping not ready.
            Assert.Equal(5, log.All("SOLROREX_PREFLIGHT|CHECK").Count);
            Assert.True(log.Has("status=unusable|code=operator_user"));
            Assert.True(log.Has("SOLROREX_PREFLIGHT|SUMMARY|mappingReady=false|passed=4|failed=1"));
        }

        [Fact]
        public void J3_claimed_order_is_created_once_verified_and_rejections_reported()
        {
            var order = Order();
            using (StartActive())
            {
                Created(order);
                // 400 cash plus 500 online makes 900 against the 1000 order total, so this order
                // is rejected for good with POS_TOTAL_MISMATCH.
                var rejected = backend.Queue(Order(cashMinor: 40000).ToString());
                Harness.Until(() => rejected.LastState == "rejected_final");
                Assert.Equal("POS_TOTAL_MISMATCH", (string)rejected.Events.Last()["detailCode"]);
            }
            // A second plugin lifetime runs for about a poll and a half over the same journal and
            // server. After it, the host must still hold exactly one order.
            using (StartActive()) Thread.Sleep(1500);

            var created = (DeliveryOrder)host.Orders.Single();
            Assert.Equal((Guid)order["iikoOrderId"], created.Id);
            // 1000 is the order total worked out in Order.
            Assert.Equal(1000m, created.ResultSum);
            // Cash stays a preliminary payment, while the online payment is added as external.
            Assert.Equal(new[] { "Наличные:preliminary", "Онлайн:external" },
                created.PaymentList.Select(p => p.Type.Name + ":" + (p.IsExternal ? "external" : "preliminary")));
            Assert.Equal("Ленина", created.Address.Street.Name);
            // After both runs, the first queued order has exactly three reported events.
            Assert.Equal(3, backend.Orders[0].Events.Count);
        }

        [Fact]
        public void J3_restart_after_create_sending_reconciles_without_creating_again()
        {
            // The server is started by hand here so the order can be claimed directly, before any
            // plugin runs.
            backend = new DeliveryBackendServer(port, "key", "secret");
            backend.Start();
            backend.Queue(Order().ToString(), IxveZaPluginTests.GroupId);
            DeliveryClaimCommand command;
            using (var client = new HmacDeliveryBackend(new DeliveryBackendOptions
            {
                BaseUrl = "http://127.0.0.1:" + port, ApiKey = "key", Secret = "secret", NodeId = "d0000000-0000-0000-0000-000000000001",
                TerminalGroupId = GroupId, ExternalPointId = "point-1", OrganizationId = "org-1"
            }))
                command = client.ClaimAsync(CancellationToken.None).Result;
            var fingerprint = DeliveryFingerprint.FromCommand(command);
            // Creates the order in the host and journals it as CreateSending, as if the plugin had
            // stopped right after sending the create.
            new IikoDeliveryGateway(null, null).SubmitCreateOnceAsync(command, fingerprint, null, CancellationToken.None).Wait();
            new FileOrderJournal(journal, new DpapiCurrentUserProtector()).Save(
                new DeliveryJournalRecord(command, DeliveryJournalState.CreateSending, fingerprint, null, null, DateTime.UtcNow));

            using (StartActive())
                Harness.Until(() => backend.Orders[0].LastState == "created_verified");

            // On start the plugin first reports that reconciliation is required. It then verifies
            // the existing order by fingerprint instead of creating it again.
            Assert.Equal("reconciliation_required:RESTART_AFTER_SEND,created_verified:FINGERPRINT_OK",
                string.Join(",", backend.Orders[0].Events.Select(e => e["state"] + ":" + e["detailCode"])));
            Assert.Single(host.Orders);
        }

        [Fact]
        public void J4_cancellation_removes_external_payments_and_cancels_the_delivery()
        {
            var order = Order();
            using (StartActive())
            {
                Created(order);
                // The cancellation targets the order's own id field, not the point-of-sale order
                // id.
                var cancellation = backend.QueueCancellation((Guid)order["id"], "customer", "Клиент отказался");
                Harness.Until(() => cancellation.Result != null);
                Assert.Equal("cancelled", (string)cancellation.Result["result"]);
            }
            var delivery = (DeliveryOrder)host.Orders.Single();
            Assert.Equal(DeliveryStatus.Cancelled, delivery.DeliveryStatus);
            // After the cancel, the delivery is Cancelled and holds no external payments.
            Assert.DoesNotContain(delivery.PaymentList, p => p.IsExternal);
        }

        [Fact]
        public void J5_status_change_is_reported()
        {
            using (StartActive()) Created(Order());
            // The status is changed while no plugin runs, so the next lifetime must notice it on
            // start and report it once.
            host.SetDeliveryStatus((DeliveryOrder)host.Orders.Single(), DeliveryStatus.OnWay);
            using (StartActive())
                Harness.Until(() => backend.DeliveryStatuses.Count == 1);
            Assert.Equal("OnWay", (string)backend.DeliveryStatuses[0]["status"]);
        }

        [Fact]
        public void J6_streets_are_sent_once_per_period()
        {
            using (StartActive())
                Harness.Until(() => backend.StreetSnapshots.Count == 1);
            using (StartActive()) Thread.Sleep(1500);

            var streets = (JArray)backend.StreetSnapshots.Single()["streets"];
            // The host data has four streets.
            Assert.Equal(4, streets.Count);
            Assert.Contains(streets, s => (string)s["name"] == "Ленина" && (string)s["city"] == "Москва");
            // Hashing a snapshot refuses a null entry with ArgumentException.
            Assert.Throws<ArgumentException>(() => StreetSnapshotHash.Compute(new StreetSnapshotItem[] { null }));
        }
    }
}
