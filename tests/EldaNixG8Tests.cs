/*
 * Exercises the plug-in's G8 executor and coordinator against the harness host. Each test writes
 * an approved plan, builds a config that names the plan by path and SHA-256, and then constructs
 * and disposes plug-in instances; each construction starts a run. To simulate an interrupted run,
 * journal states are saved through G8ExecutionJournal before a start. The test then reads the
 * journal back and inspects host orders and engine operations. The plan file, the journal for
 * RunId and the host's orders persist across plug-in instances within a test, so the order of
 * constructions is part of each scenario.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EldaNix;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;
using Plugin = global::EldaNix.EldaNix;

namespace Backend.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which the harness needs because it
    /// sets the process-wide XDG_DATA_HOME variable and writes one shared config file beside the
    /// plug-in assembly.
    /// </summary>
    [Collection("FrontHost")]
    public sealed class EldaNixG8Tests : IDisposable
    {
        /// <summary>
        /// The approved run: it goes into the plan, the executor config, the journal key and the
        /// run-marker value on the canary order.
        /// </summary>
        private static readonly Guid RunId = new Guid("99000000-0000-0000-0000-000000000001");
        /// <summary>
        /// A different run id, used to mark the J15 cleanup order so that it cannot be taken for
        /// this run's canary.
        /// </summary>
        private static readonly Guid Marker = new Guid("98000000-0000-0000-0000-000000000001");
        private readonly EldaNixHarness h = new EldaNixHarness();
        private readonly string planPath;

        public EldaNixG8Tests()
        {
            Directory.CreateDirectory(h.StateDirectory);
            // Executor and Journaled hash this file on every call, so any change to the plan after
            // this point changes the approved and journaled SHA-256.
            planPath = Path.Combine(h.StateDirectory, "plan.json");
            File.WriteAllText(planPath, new JObject
            {
                ["runId"] = RunId.ToString(), ["terminalGroup"] = new JObject { ["id"] = "10000000-0000-0000-0000-000000000001" },
                ["table"] = new JObject { ["id"] = "81000000-0000-0000-0000-000000000001", ["number"] = 1 },
                ["orderType"] = new JObject { ["id"] = "30000000-0000-0000-0000-000000000003" },
                ["product"] = new JObject { ["id"] = "50000000-0000-0000-0000-000000000002", ["quantity"] = 1, ["unitPriceKopecks"] = 10000 },
                ["paymentType"] = new JObject { ["id"] = "60000000-0000-0000-0000-000000000001" }, ["guest"] = new JObject { ["phone"] = "+79001234567" }
            }.ToString());
        }

        public void Dispose() { h.Dispose(); }

        /// <summary>
        /// Produces lowercase hex with the dashes stripped (64 characters), the form compared
        /// against the approved hashes in the config.
        /// </summary>
        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// With no argument the recovery approval is an empty string; passing the plug-in
        /// assembly's hash approves the running build for recovery, as the unknown-pay test does.
        /// </summary>
        private JObject Executor(string recoverySha = null)
        {
            return new JObject
            {
                ["g8ExecutorEnabled"] = true, ["g8AutoExecute"] = true, ["g8ApprovedRunId"] = RunId.ToString(),
                ["g8ApprovedPlanSha256"] = Sha256(planPath), ["g8PlanPath"] = planPath, ["g8RecoveryApprovedPluginSha256"] = recoverySha ?? ""
            };
        }

        /// <summary>
        /// Each call builds a new journal object for RunId in "D" format, so Load reads what
        /// earlier saves persisted rather than in-memory state.
        /// </summary>
        private G8ExecutionJournal Journal() { return new G8ExecutionJournal(null, RunId.ToString("D"), null); }

        private void Journaled(params string[] states)
        {
            var journal = Journal();
            // Each state is a separate Save in the given order, so the journal's transition checks
            // apply step by step; CloseSending also records the single host order's id and
            // PayOrderInvoked, and Single throws unless exactly one order exists.
            foreach (var state in states)
                journal.Save(new G8ExecutionRecord { RunId = RunId, PlanSha256 = Sha256(planPath), State = state, Detail = "test",
                    OrderId = state == G8ExecutionStates.CloseSending ? h.Host.Orders.Single().Id : Guid.Empty, PayOrderInvoked = state == G8ExecutionStates.CloseSending });
        }

        /// <summary>
        /// Only an order marked with RunId gets a payment, so it can be closed as the canary; the
        /// cleanup order in J15 stays unpaid.
        /// </summary>
        private Order MarkedOrder(Guid marker)
        {
            var order = h.Order("Кола");
            h.Host.AddOrderExternalData(order, G8IikoAdapter.RunMarkerKey, marker.ToString(), true, h.Host.Cashier);
            if (marker == RunId) h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
            return order;
        }

        [Fact]
        public void J14_canary_is_created_paid_and_accrued_once()
        {
            h.WriteConfig(Executor());
            using (new Plugin()) { }
            // The second start must find the run verified and create nothing, which the Single
            // call below checks.
            using (new Plugin()) { }

            var canary = h.Host.Orders.Single();
            Assert.Equal(OrderStatus.Closed, canary.Status);
            Assert.Equal(RunId.ToString(), canary.ExternalData[G8IikoAdapter.RunMarkerKey]);
            Assert.Equal(canary.Id.ToString("D"), h.Engine.Operations.Single(o => o.Kind == "accrual").SourceRefId);
            var record = Journal().Load();
            Assert.Equal(G8ExecutionStates.Verified, record.State);
            Assert.Equal(7, record.Sequence);
        }

        [Fact]
        public void J15_coordinator_opens_the_session_cleans_up_runs_the_canary_and_closes()
        {
            // The cafe session is closed first, so the coordinator has to open it itself.
            h.Host.CloseCafeSession(h.Host.Cashier);
            var cleanup = MarkedOrder(Marker);
            var coordinatorPath = Path.Combine(h.StateDirectory, "coordinator.json");
            File.WriteAllText(coordinatorPath, new JObject
            {
                ["planVersion"] = 1, ["coordinatorRunId"] = Guid.NewGuid().ToString(), ["g8RunId"] = RunId.ToString(), ["g8PlanSha256"] = Sha256(planPath),
                ["approvedPluginSha256"] = Sha256(new Uri(typeof(Plugin).Assembly.CodeBase).LocalPath), ["cleanupOrderId"] = cleanup.Id.ToString(),
                ["cleanupOrderNumber"] = cleanup.Number, ["cleanupMarkerRunId"] = Marker.ToString(), ["expectedCashSumKopecks"] = 10000
            }.ToString());
            var config = Executor();
            config["g8CoordinatorEnabled"] = true;
            config["g8CoordinatorPlanPath"] = coordinatorPath;
            // The approved hash does not match the coordinator plan, so the first start must stop
            // and leave only the cleanup order.
            config["g8CoordinatorApprovedPlanSha256"] = new string('0', 64);
            h.WriteConfig(config);
            using (new Plugin()) { }
            Assert.True(h.Log.Has("EldaNix: G8 run stopped: G8 plan SHA-256 does not match"));
            Assert.Single(h.Host.Orders);

            // With the real hash, the next start runs the whole coordinator: cleanup, canary and
            // session close.
            config["g8CoordinatorApprovedPlanSha256"] = Sha256(coordinatorPath);
            h.WriteConfig(config);
            using (new Plugin()) { }

            Assert.True(h.Log.Has("EldaNix: G8 coordinator complete (session_closed_and_verified)"));
            Assert.Equal(OrderStatus.Deleted, cleanup.Status);
            Assert.Equal(OrderStatus.Closed, h.Host.Orders.Last().Status);
            Assert.True(h.Host.IsAllCafeSessionsClosed());
            // The deleted cleanup order accrues nothing, so the canary's accrual is the only one.
            Assert.Single(h.Engine.Operations, o => o.Kind == "accrual");
        }

        [Fact]
        public void Create_of_unknown_outcome_is_never_repeated_blind()
        {
            h.WriteConfig(Executor());
            // The journal says the create was being sent, but no marked order exists, so the
            // outcome is unknown and the executor must not send the create again.
            Journaled(G8ExecutionStates.Prepared, G8ExecutionStates.CreateSending);
            using (new Plugin()) { }
            Assert.Empty(h.Host.Orders);
            Assert.Equal("create_outcome_unknown_marker_absent", Journal().Load().Detail);
            // A marked order appears after the run was stopped, yet the next start leaves it New
            // rather than resuming.
            MarkedOrder(RunId);
            using (new Plugin()) { }
            Assert.Equal(OrderStatus.New, h.Host.Orders.Single().Status);
        }

        [Fact]
        public void Create_sending_resumes_with_the_marked_order()
        {
            h.WriteConfig(Executor());
            var order = MarkedOrder(RunId);
            // The marked order exists before start, so the executor finds it by marker and carries
            // the run through to Verified.
            Journaled(G8ExecutionStates.Prepared, G8ExecutionStates.CreateSending);
            using (new Plugin()) { }
            Assert.Equal(G8ExecutionStates.Verified, Journal().Load().State);
            Assert.Equal(OrderStatus.Closed, h.Host.Orders.Single().Status);
        }

        [Fact]
        public void Unknown_pay_is_never_paid_again_and_resumes_only_on_the_approved_recovery_build()
        {
            var order = MarkedOrder(RunId);
            // The journal ends at CloseSending with PayOrderInvoked set, so whether the payment
            // went through is unknown.
            Journaled(G8ExecutionStates.Prepared, G8ExecutionStates.CreateSending, G8ExecutionStates.Created, G8ExecutionStates.CloseSending);
            h.WriteConfig(Executor());
            using (new Plugin()) { }
            var unknown = Journal().Load();
            Assert.Equal("pay_order_outcome_unknown", unknown.Detail);
            Assert.Equal(OrderStatus.New, order.Status);

            // Closing the order by hand does not let the run continue while no recovery build is
            // approved; the journal stays Unknown.
            h.Host.CloseOrder(order);
            using (new Plugin()) { }
            Assert.Equal(G8ExecutionStates.Unknown, Journal().Load().State);

            // Approving this assembly's own hash lets recovery resume to Verified without creating
            // a second order.
            h.WriteConfig(Executor(Sha256(new Uri(typeof(Plugin).Assembly.CodeBase).LocalPath)));
            using (new Plugin()) { }
            Assert.Equal(G8ExecutionStates.Verified, Journal().Load().State);
            Assert.Single(h.Host.Orders);
        }

        [Fact]
        public void Journal_refuses_unsafe_transitions_and_other_runs()
        {
            Journaled(G8ExecutionStates.Prepared);
            // Jumping from Prepared straight to Verified is refused.
            Assert.Throws<InvalidOperationException>(() => Journaled(G8ExecutionStates.Verified));
            // A record for a different run is refused by a journal opened for RunId.
            Assert.Throws<InvalidOperationException>(() => Journal().Save(new G8ExecutionRecord { RunId = Guid.NewGuid(), PlanSha256 = new string('a', 64), State = "prepared" }));
            Journaled(G8ExecutionStates.CreateSending, G8ExecutionStates.Unknown);
            // Once a run is Unknown, moving it on to Created is refused.
            Assert.Throws<InvalidOperationException>(() => Journaled(G8ExecutionStates.Created));
        }
    }
}
