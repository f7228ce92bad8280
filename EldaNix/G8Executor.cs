/*
 * Drives one approved canary run through a saved state machine: create a marked order, pay and
 * close it, then ask the engine to accrue for it. The constructor loads and checks the plan.
 * RunOnce reads the latest journal record and loops, with each step saving its sending state
 * before calling out and its result afterwards. When an outcome is unclear, recovery methods look
 * for evidence in the run marker, the order status or the engine's accrual status; without proof
 * the run stops at Unknown. A single static lock keeps RunOnce bodies from overlapping.
 */
using System;
using System.IO;
using System.Reflection;
using EldaNix.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace EldaNix
{
    /// <summary>
    /// Runs the approved G8 canary once: create the marked order, pay it, accrue it at the engine. Every step is
    /// journaled before it is attempted; an unknown outcome is recorded and never retried blind.
    /// </summary>
    internal sealed class G8Executor
    {
        /// <summary>
        /// Static, so RunOnce bodies never overlap, even across separate executor instances.
        /// </summary>
        private static readonly object Sync = new object();
        private readonly PluginConfig config;
        private readonly EngineClient engine;
        private readonly G8ExecutionPlan plan;
        private readonly G8ExecutionJournal journal;
        private readonly IG8IikoAdapter adapter;
        private readonly IOperationService operations;

        public G8Executor(PluginConfig config, EngineClient engine)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            // Throws unless the plan file hash, run id and required fields check out, so a bad
            // plan stops construction before any order work.
            plan = G8ExecutionPlan.LoadApproved(config.G8PlanPath, config);
            journal = new G8ExecutionJournal(null, plan.RunId.ToString("D"), null);
            operations = PluginContext.Operations;
            adapter = new G8IikoAdapter(operations);
        }

        public G8ExecutionRecord RunOnce()
        {
            lock (Sync)
            {
                // No journal record means a fresh run, and the first record, Prepared, is written
                // before anything touches the POS.
                G8ExecutionRecord current = journal.Load() ?? Save(G8ExecutionStates.Prepared, "plan_validated", Guid.Empty, false);
                // Unknown is revisited only here, once per call; if ResolveUnknown finds no proof,
                // the loop below does not run and Unknown is returned.
                if (current.State == G8ExecutionStates.Unknown) current = ResolveUnknown(current);
                // Each pass advances one state, and the loop ends on Verified, FailedFinal or
                // Unknown. A clean run takes three passes: Prepared to Created, Created to Closed,
                // Closed to Verified.
                while (!G8ExecutionStates.IsTerminal(current.State) && current.State != G8ExecutionStates.Unknown)
                {
                    switch (current.State)
                    {
                        case G8ExecutionStates.Prepared: current = Create(); break;
                        // Reached on entry when an earlier call saved CreateSending and left no
                        // result after it.
                        case G8ExecutionStates.CreateSending: current = RecoverCreate(current); break;
                        case G8ExecutionStates.Created: current = Pay(current); break;
                        case G8ExecutionStates.CloseSending: current = RecoverPay(current); break;
                        case G8ExecutionStates.Closed: current = Accrue(current); break;
                        case G8ExecutionStates.AccrueSending: current = RecoverAccrual(current); break;
                        // A state string with no case here is returned as is.
                        default: return current;
                    }
                }
                PluginContext.Log.Info("EldaNix: G8 run " + plan.RunId + " " + current.State + " (" + current.Detail + ")");
                return current;
            }
        }

        private G8ExecutionRecord Create()
        {
            // The intent is saved first, so an interrupted CreateOrder leaves CreateSending; the
            // next run resolves that by marker instead of creating a second order.
            Save(G8ExecutionStates.CreateSending, "create_intent_persisted", Guid.Empty, false);
            try
            {
                IOrder order = adapter.CreateOrder(plan);
                return Save(G8ExecutionStates.Created, "order_created", order.Id, false);
            }
            catch (G8CreatePreflightException exception)
            {
                // Preflight failures end the run with no recovery attempt.
                return Save(G8ExecutionStates.FailedFinal, "create_preflight_failed_" + exception.Stage, Guid.Empty, false);
            }
            catch (G8CreateOutcomeUnknownException)
            {
                // Reloads the CreateSending record and searches by the run marker rather than
                // retrying the create.
                return RecoverCreate(journal.Load());
            }
        }

        private G8ExecutionRecord RecoverCreate(G8ExecutionRecord current)
        {
            IOrder order;
            // More than one order carrying the marker cannot be resolved and becomes Unknown.
            try { order = adapter.FindOpenOrderByRun(plan.RunId); }
            catch (G8MarkerAmbiguousException) { return Save(G8ExecutionStates.Unknown, "create_outcome_unknown_marker_ambiguous", Guid.Empty, false); }
            return order != null
                ? Save(G8ExecutionStates.Created, "order_found_by_marker", order.Id, false)
                : Save(G8ExecutionStates.Unknown, "create_outcome_unknown_marker_absent", Guid.Empty, false);
        }

        private G8ExecutionRecord Pay(G8ExecutionRecord current)
        {
            IOrder order = operations.TryGetOrderById(current.OrderId);
            // Only an order still in status New is paid; a missing order or one in any other
            // status ends the run.
            if (order == null || order.Status != OrderStatus.New) return Save(G8ExecutionStates.FailedFinal, "created_order_not_payable", current.OrderId, false);
            // PayOrderInvoked becomes true here, before the call, so ResolveUnknown later knows
            // the payment may have gone through.
            Save(G8ExecutionStates.CloseSending, "pay_order_intent_persisted", current.OrderId, true);
            try
            {
                adapter.PayOrder(order);
            }
            catch (G8PayOrderRejectedException exception)
            {
                // Only an explicit rejection is final; any other exception falls through to
                // RecoverPay, which decides by the order's status.
                return Save(G8ExecutionStates.FailedFinal, "pay_order_rejected_" + exception.Code, current.OrderId, true);
            }
            catch (Exception)
            {
                return RecoverPay(journal.Load());
            }
            // A normal return is not taken as proof either; closure is confirmed by reading the
            // order back.
            return RecoverPay(journal.Load());
        }

        private G8ExecutionRecord RecoverPay(G8ExecutionRecord current)
        {
            IOrder order = operations.TryGetOrderById(current.OrderId);
            // Proof of payment is either the order returned by id in status Closed, or, when it is
            // no longer returned by id, a past order with this id carrying the run marker.
            bool closed = (order != null && order.Status == OrderStatus.Closed) || (order == null && adapter.IsPastOrderWithMarker(current.OrderId, plan.RunId));
            return closed
                ? Save(G8ExecutionStates.Closed, "order_paid_and_closed", current.OrderId, true)
                : Save(G8ExecutionStates.Unknown, "pay_order_outcome_unknown", current.OrderId, true);
        }

        /// <summary>
        /// Used for both sending and status lookup, and SourceRefId is the POS order id, so both
        /// calls key the accrual by that order. The price is in kopecks: quantity 2 at 15000 gives
        /// one item with Price 15000 and Amount 2.
        /// </summary>
        private AccrueRequest AccrualRequest(Guid orderId)
        {
            return new AccrueRequest
            {
                OrganizationId = config.OrganizationId,
                SourceRefId = orderId.ToString("D"),
                Guest = new GuestIdentifier { Phone = plan.Guest.Phone },
                Order = new OrderSnapshot
                {
                    Items = new[] { new OrderItemSnapshot { ProductId = plan.Product.Id.ToString("D"), Price = plan.Product.UnitPriceKopecks, Amount = plan.Product.Quantity } }
                }
            };
        }

        private G8ExecutionRecord Accrue(G8ExecutionRecord current)
        {
            Save(G8ExecutionStates.AccrueSending, "accrue_intent_persisted", current.OrderId, true);
            // Blocks on the async call. An exception here propagates with AccrueSending already
            // saved, so the next RunOnce goes to RecoverAccrual; a null response is recorded as
            // Unknown.
            AccrueResponse response = engine.Accrue(AccrualRequest(current.OrderId)).GetAwaiter().GetResult();
            return response == null
                ? Save(G8ExecutionStates.Unknown, "accrual_outcome_unknown", current.OrderId, true)
                : Save(G8ExecutionStates.Verified, "accrued_" + response.AccruedSum, current.OrderId, true);
        }

        private G8ExecutionRecord RecoverAccrual(G8ExecutionRecord current)
        {
            AccrualOperationStatusResponse status = engine.GetAccrualStatus(AccrualRequest(current.OrderId)).GetAwaiter().GetResult();
            // Only a state of "completed", in any letter case, counts as evidence; a null response
            // or any other state stays Unknown.
            return status != null && string.Equals(status.State, "completed", StringComparison.OrdinalIgnoreCase)
                ? Save(G8ExecutionStates.Verified, "accrued_" + status.Amount, current.OrderId, true)
                : Save(G8ExecutionStates.Unknown, "accrual_outcome_unknown", current.OrderId, true);
        }

        /// <summary>An unknown run advances only on this plug-in build approved for recovery, and only on evidence.</summary>
        private G8ExecutionRecord ResolveUnknown(G8ExecutionRecord current)
        {
            // Recovery does nothing unless an approved plugin hash is configured and equals the
            // hash of the running assembly file; otherwise the record is returned unchanged.
            if (config.G8RecoveryApprovedPluginSha256.Length == 0
                || !G8CashSessionPlan.FixedEquals(PluginSha256(), config.G8RecoveryApprovedPluginSha256))
                return current;
            // Matches the detail text written by Accrue and RecoverAccrual, so renaming that text
            // disables this branch.
            if (current.Detail == "accrual_outcome_unknown") return RecoverAccrual(current);
            // Covers unknown payment outcomes. Create-side unknowns are saved with an empty order
            // id and PayOrderInvoked false, so they stay Unknown.
            if (current.PayOrderInvoked && current.OrderId != Guid.Empty)
            {
                IOrder order = operations.TryGetOrderById(current.OrderId);
                if ((order != null && order.Status == OrderStatus.Closed) || (order == null && adapter.IsPastOrderWithMarker(current.OrderId, plan.RunId)))
                    return Save(G8ExecutionStates.Closed, "order_closed_after_unknown", current.OrderId, true);
            }
            return current;
        }

        private static string PluginSha256()
        {
            // Hashes the assembly file on disk, reading it again on each call.
            return G8CashSessionPlan.Sha256Hex(File.ReadAllBytes(Assembly.GetExecutingAssembly().Location));
        }

        private G8ExecutionRecord Save(string state, string detail, Guid orderId, bool payOrderInvoked)
        {
            // Every record carries the run id and plan hash. Sequence and UpdatedAtUtc are not set
            // here, and callers keep the record the journal returns.
            return journal.Save(new G8ExecutionRecord
            {
                RunId = plan.RunId, PlanSha256 = plan.PlanSha256, State = state, Detail = detail,
                OrderId = orderId, PayOrderInvoked = payOrderInvoked
            });
        }
    }
}
