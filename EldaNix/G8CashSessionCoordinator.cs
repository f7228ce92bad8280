/*
 * Drives a journaled state machine for a cash session. Under a per-process lock and a machine-wide
 * named mutex, it checks the plugin binary hash and then moves the session through opening,
 * deleting one cleanup order, a G8 executor canary run and closing. Before each front API call it
 * persists an intent state, so after a restart a record left in a Sending state is settled by
 * readback or marked Unknown rather than repeating the call. The plan version picks the entry
 * path. Every transition compares live orders, past orders, cash sums and session fingerprints
 * with the approved plan, and a mismatch ends in FailedFinal or Unknown.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace EldaNix
{
    /// <summary>
    /// Each instance is bound to one approved cash session plan and one coordinator run id, and all
    /// progress lives in the journal rather than in fields.
    /// </summary>
    internal sealed class G8CashSessionCoordinator
    {
        /// <summary>
        /// Static, so RunOnce is serialized across every instance in this process; the named mutex
        /// covers other processes.
        /// </summary>
        private static readonly object Sync = new object();
        private readonly PluginConfig config;
        private readonly EngineClient engine;
        private readonly G8CashSessionPlan plan;
        private readonly G8CashSessionJournal journal;
        private readonly IOperationService operations;
        /// <summary>
        /// The "Global\\" prefix makes the mutex visible machine-wide. Because the name includes
        /// the coordinator run id, only that run is excluded, not other runs.
        /// </summary>
        private readonly string mutexName;
        public G8CashSessionCoordinator(PluginConfig config, EngineClient engine)
        {
            this.config = config ?? throw new ArgumentNullException("config");
            this.engine = engine ?? throw new ArgumentNullException("engine");
            // The cash session plan and the G8 execution plan must agree on run id and plan
            // SHA-256. Otherwise construction throws before any journal or API object is created.
            this.plan = G8CashSessionPlan.LoadApproved(config);
            var executionPlan = G8ExecutionPlan.LoadApproved(config.G8PlanPath, config);
            if (executionPlan.RunId != this.plan.G8RunId || !G8CashSessionPlan.FixedEquals(executionPlan.PlanSha256, this.plan.G8PlanSha256)) throw new InvalidOperationException("Coordinator G8 plan prevalidation failed.");
            // The journal is keyed by coordinator run id, so a later construction with the same
            // plan reads back the state this run left.
            this.journal = new G8CashSessionJournal(this.plan.CoordinatorRunId);
            this.operations = PluginContext.Operations;
            this.mutexName = "Global\\EldaNix-G8-" + this.plan.CoordinatorRunId.ToString("D");
        }
        public G8CashSessionRecord RunOnce()
        {
            lock (Sync)
            {
                // The mutex is created without initial ownership, and WaitOne(0) tries to take it
                // without blocking.
                using (var mutex = new Mutex(false, this.mutexName))
                {
                    bool owns;
                    try
                    {
                        owns = mutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still grants ownership. The run continues, and the
                        // journal state decides how to recover from the interrupted holder.
                        owns = true;
                    }
                    // The throw comes before the try block, so ReleaseMutex in the finally only
                    // runs when the mutex is actually owned.
                    if (!owns) throw new InvalidOperationException("Another G8 coordinator process owns the run.");
                    try
                    {
                        // The hash check runs before the journal is read or written, so a
                        // mismatched binary throws and leaves no record.
                        this.ValidateBinary();
                        // The loop resumes from the stored state or seeds Prepared. Each case
                        // returns the next saved record, and looping stops at Unknown, FailedFinal
                        // or Complete.
                        G8CashSessionRecord current = this.journal.Load() ?? this.Save(G8CashSessionStates.Prepared, "plans_and_binary_validated"); do { switch (current.State)
                            {
                                case G8CashSessionStates.Prepared:
                                    // Plan version 4 opens a fresh session after an earlier
                                    // cleanup. Versions 2, 3 and above 4 resume a session left by
                                    // an earlier run. Versions below 2 open a session while the
                                    // cleanup order is still live.
                                    current = this.plan.PlanVersion == 4 ? this.OpenPostCleanupSession(current) : this.plan.PlanVersion >= 2 ? this.ResumeOwnedSession(current) : this.OpenSession(current); break;
                                // OpenSending found at start means the open call may have been
                                // issued without its outcome being recorded. No readback is tried
                                // here, so the run stops as Unknown.
                                case G8CashSessionStates.OpenSending: return this.Save(G8CashSessionStates.Unknown, "open_session_owner_unknown_after_restart");
                                // When the plan says cleanup already happened, deletion is not
                                // sent again; instead its evidence and the unchanged session are
                                // checked.
                                case G8CashSessionStates.SessionOpened: current = this.plan.CleanupAlreadyCompleted ? this.VerifyPreviouslyCompletedCleanup(current) : this.DeleteExactOrder(current); break;
                                // CleanupSending at start is resolved purely by reading the order
                                // back, and this pass ends with whatever RecoverDelete saved.
                                case G8CashSessionStates.CleanupSending: return this.RecoverDelete(current);
                                // CanaryRunning is stored before the executor starts. A restart in
                                // that state enters RunCanary again on the next pass.
                                case G8CashSessionStates.Cleaned: current = this.Save(G8CashSessionStates.CanaryRunning, "g8_executor_started"); break;
                                case G8CashSessionStates.CanaryRunning: current = this.RunCanary(current); break;
                                case G8CashSessionStates.CanaryVerified: current = this.CloseSession(current); break;
                                // A pending close is never re-sent; only the session state is read
                                // back.
                                case G8CashSessionStates.CloseSending: return this.RecoverClose(current);
                                // Terminal or unrecognised states are returned unchanged without
                                // saving.
                                default: return current;
                            }} while (current.State != G8CashSessionStates.Unknown && current.State != G8CashSessionStates.FailedFinal && current.State != G8CashSessionStates.Complete);
                        return current;
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
        }
        /// <summary>
        /// Deletes the cleanup order only if it still matches the plan. It must have the same id
        /// and number, not be closed, deleted or billed, have an empty but non-null fiscal cheque
        /// list and carry this run's marker. The owned session must also be open with the same
        /// register and number pairs, and no other order may be open.
        /// </summary>
        private G8CashSessionRecord DeleteExactOrder(G8CashSessionRecord current)
        {
            IOrder order = this.operations.TryGetOrderById(this.plan.CleanupOrderId);
            if (order == null || order.Number != this.plan.CleanupOrderNumber || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted || order.CloseTime.HasValue || order.BillTime.HasValue || order.FiscalChequeNumbers == null || order.FiscalChequeNumbers.Count != 0 || !MarkerMatches(order, this.plan.CleanupMarkerRunId)) return this.Save(G8CashSessionStates.FailedFinal, "cleanup_order_identity_mismatch");
            if (!this.operations.IsAllCafeSessionsOpen() || !string.Equals(StableSessionIdentity(current.SessionFingerprint), StableSessionIdentity(this.CurrentSessionFingerprint()), StringComparison.Ordinal)) return this.Save(G8CashSessionStates.FailedFinal, "owned_session_missing_before_cleanup");
            if (OpenOrders().Any(x => x.Id != this.plan.CleanupOrderId)) return this.Save(G8CashSessionStates.FailedFinal, "unrelated_open_order_before_cleanup");
            // The intent record must reach the journal before DeleteOrder. If DeleteOrder throws,
            // the outcome is settled by readback from the stored record rather than treated as
            // failure.
            this.Save(G8CashSessionStates.CleanupSending, "delete_order_intent_persisted"); try { this.operations.DeleteOrder(order, this.operations.GetDefaultCredentials()); } catch { return this.RecoverDelete(this.journal.Load()); } return this.ConfirmDeleteAfterSuccessfulCall();
        }
        /// <summary>
        /// Resumes a session that an earlier coordinator run left after its G8 executor stopped as
        /// Unknown. It requires matching evidence in both earlier journals, plus a live session
        /// that is open, quiet and identical to the one the plan and the earlier journal recorded.
        /// </summary>
        private G8CashSessionRecord ResumeOwnedSession(G8CashSessionRecord current)
        {
            var prior = new G8CashSessionJournal(this.plan.ResumeCoordinatorRunId).Load();
            var priorExecution = new G8ExecutionJournal(null, this.plan.ResumeG8RunId.ToString("D"), null).Load();
            // For plan version 3 the earlier executor must have invoked payment on the planned
            // fiscal order. For other versions it must have stopped before payment, with no order
            // id and the create-outcome detail.
            bool expectedUnknown = this.plan.PlanVersion == 3
                ? priorExecution != null && priorExecution.State == G8ExecutionStates.Unknown && priorExecution.PayOrderInvoked && priorExecution.OrderId == this.plan.ResumeFiscalOrderId && priorExecution.Detail == "pay_order_outcome_unknown"
                : priorExecution != null && priorExecution.State == G8ExecutionStates.Unknown && !priorExecution.PayOrderInvoked && priorExecution.OrderId == Guid.Empty && priorExecution.Detail == "create_outcome_unknown_marker_absent";
            if (prior == null || prior.State != G8CashSessionStates.Unknown || prior.Detail != "g8_stopped_unknown" || !expectedUnknown) return Save(G8CashSessionStates.FailedFinal, "resume_journal_evidence_mismatch");
            string fingerprint = CurrentSessionFingerprint();
            if (!operations.IsAllCafeSessionsOpen()) return Save(G8CashSessionStates.FailedFinal, "resume_sessions_not_all_open");
            // Under version 3 a payment may already be in the session, so the cash sum must equal
            // the plan's expected amount. Otherwise it must be exactly zero. Any open order also
            // blocks resuming.
            if (CashSumKopecks() != (plan.PlanVersion == 3 ? plan.ExpectedCashSumKopecks : 0)) return Save(G8CashSessionStates.FailedFinal, "resume_cash_sum_mismatch"); if (OpenOrders().Any()) return Save(G8CashSessionStates.FailedFinal, "resume_open_order_present");
            // The fingerprint saved with SessionOpened is the current one, so its open-time part
            // comes from the live session, while the comparisons ignore open time.
            if (!(plan.PlanVersion == 3 ? OnlyAuthorizedOrdersInOwnedSession(plan.ResumeFiscalOrderId) : OnlyAuthorizedCleanupInOwnedSession())) return Save(G8CashSessionStates.FailedFinal, "resume_unrelated_past_order_present"); if (!string.Equals(StableSessionIdentity(fingerprint), StableSessionIdentity(plan.ResumeSessionFingerprint), StringComparison.Ordinal)) return Save(G8CashSessionStates.FailedFinal, "resume_plan_fingerprint_mismatch"); if (!string.Equals(StableSessionIdentity(prior.SessionFingerprint), StableSessionIdentity(fingerprint), StringComparison.Ordinal)) return Save(G8CashSessionStates.FailedFinal, "resume_journal_fingerprint_mismatch"); return Save(G8CashSessionStates.SessionOpened, "owned_empty_session_resumed", fingerprint);
        }
        /// <summary>
        /// Used when the plan records cleanup as already done. The order must not be live unless
        /// deleted, and any past record must show the same deleted, cheque-free, marked order. The
        /// session must still be open, quiet and unchanged.
        /// </summary>
        private G8CashSessionRecord VerifyPreviouslyCompletedCleanup(G8CashSessionRecord current)
        {
            IOrder live = this.operations.TryGetOrderById(this.plan.CleanupOrderId);
            if (live != null && live.Status != OrderStatus.Deleted) return this.Save(G8CashSessionStates.FailedFinal, "cleanup_order_reappeared");
            // A failing GetPastOrder call is ignored here, so the remaining session checks alone
            // decide the result.
            try { var past = this.operations.GetPastOrder(this.plan.CleanupOrderId); if (past != null && (!past.Deleted || past.Number != this.plan.CleanupOrderNumber || (past.FiscalChequeNumbers != null && past.FiscalChequeNumbers.Count != 0) || !PastMarkerMatches(past, this.plan.CleanupMarkerRunId))) return this.Save(G8CashSessionStates.FailedFinal, "cleanup_past_order_evidence_mismatch"); } catch { }
            if (!this.operations.IsAllCafeSessionsOpen() || CashSumKopecks() != (plan.PlanVersion == 3 ? plan.ExpectedCashSumKopecks : 0) || OpenOrders().Any() || !string.Equals(StableSessionIdentity(current.SessionFingerprint), StableSessionIdentity(CurrentSessionFingerprint()), StringComparison.Ordinal)) return this.Save(G8CashSessionStates.FailedFinal, "activity_before_resumed_canary");
            return this.Save(G8CashSessionStates.Cleaned, "cleanup_previously_completed_and_verified");
        }
        /// <summary>
        /// Reaches Cleaned only on positive readback: either a live deleted order with matching
        /// number and marker, or a matching deleted past order. Any other live order, any mismatch,
        /// or a failed lookup gives Unknown.
        /// </summary>
        private G8CashSessionRecord RecoverDelete(G8CashSessionRecord current)
        {
            IOrder order = this.operations.TryGetOrderById(this.plan.CleanupOrderId);
            if (order != null && order.Status == OrderStatus.Deleted && order.Number == this.plan.CleanupOrderNumber && MarkerMatches(order, this.plan.CleanupMarkerRunId)) return this.Save(G8CashSessionStates.Cleaned, "cleanup_order_deleted_readback");
            if (order != null) return this.Save(G8CashSessionStates.Unknown, "delete_order_outcome_unknown");
            try { var past = this.operations.GetPastOrder(this.plan.CleanupOrderId); if (past != null && past.Deleted && past.Number == this.plan.CleanupOrderNumber && (past.FiscalChequeNumbers == null || past.FiscalChequeNumbers.Count == 0) && PastMarkerMatches(past, this.plan.CleanupMarkerRunId)) return this.Save(G8CashSessionStates.Cleaned, "cleanup_order_deleted_past_readback"); return this.Save(G8CashSessionStates.Unknown, "cleanup_order_became_past_order"); }
            catch { return this.Save(G8CashSessionStates.Unknown, "cleanup_order_absence_not_proven_after_restart"); }
        }
        /// <summary>
        /// Runs only after DeleteOrder returned without throwing. Unlike RecoverDelete, finding
        /// neither a live nor a past order, or a failed past lookup, still counts as cleaned.
        /// </summary>
        private G8CashSessionRecord ConfirmDeleteAfterSuccessfulCall()
        {
            IOrder live = this.operations.TryGetOrderById(this.plan.CleanupOrderId);
            if (live != null && live.Status != OrderStatus.Deleted) return this.Save(G8CashSessionStates.Unknown, "cleanup_order_still_open_after_delete");
            if (live != null && (live.Number != this.plan.CleanupOrderNumber || !MarkerMatches(live, this.plan.CleanupMarkerRunId))) return this.Save(G8CashSessionStates.Unknown, "cleanup_order_identity_changed_after_delete");
            try { var past = this.operations.GetPastOrder(this.plan.CleanupOrderId); if (past != null && (!past.Deleted || past.Number != this.plan.CleanupOrderNumber || (past.FiscalChequeNumbers != null && past.FiscalChequeNumbers.Count != 0) || !PastMarkerMatches(past, this.plan.CleanupMarkerRunId))) return this.Save(G8CashSessionStates.Unknown, "cleanup_order_unsafe_past_readback"); } catch { }
            return this.Save(G8CashSessionStates.Cleaned, "cleanup_order_deleted_after_successful_call");
        }
        /// <summary>
        /// The first-open path requires every session closed and the cleanup order still live,
        /// unbilled, marked and the only open order. A throwing open call is recorded as Unknown
        /// without readback.
        /// </summary>
        private G8CashSessionRecord OpenSession(G8CashSessionRecord current)
        {
            IOrder canary = this.operations.TryGetOrderById(this.plan.CleanupOrderId);
            if (!this.operations.IsAllCafeSessionsClosed() || canary == null || canary.Number != this.plan.CleanupOrderNumber || canary.Status == OrderStatus.Closed || canary.Status == OrderStatus.Deleted || canary.CloseTime.HasValue || canary.BillTime.HasValue || canary.FiscalChequeNumbers == null || canary.FiscalChequeNumbers.Count != 0 || !MarkerMatches(canary, this.plan.CleanupMarkerRunId) || OpenOrders().Any(x => x.Id != this.plan.CleanupOrderId)) return this.Save(G8CashSessionStates.FailedFinal, "pre_open_activity_detected");
            this.Save(G8CashSessionStates.OpenSending, "open_session_intent_persisted"); try { this.operations.OpenCafeSession(this.operations.GetDefaultCredentials()); } catch { return this.Save(G8CashSessionStates.Unknown, "open_session_outcome_unknown"); } return this.ConfirmOpenAfterSuccessfulCall();
        }
        /// <summary>
        /// The post-cleanup path allows no open order at all and needs the earlier deletion to
        /// still look safe before sending the open.
        /// </summary>
        private G8CashSessionRecord OpenPostCleanupSession(G8CashSessionRecord current)
        {
            if (!this.operations.IsAllCafeSessionsClosed() || OpenOrders().Any() || !this.PreviouslyCompletedCleanupIsSafe()) return this.Save(G8CashSessionStates.FailedFinal, "post_cleanup_pre_open_activity_detected");
            this.Save(G8CashSessionStates.OpenSending, "post_cleanup_open_session_intent_persisted"); try { this.operations.OpenCafeSession(this.operations.GetDefaultCredentials()); } catch { return this.Save(G8CashSessionStates.Unknown, "open_session_outcome_unknown"); } return this.ConfirmOpenAfterSuccessfulCall();
        }
        /// <summary>
        /// After an open call returns, every session must be open, the cash sum must be zero and
        /// only the cleanup order may be open. Only then is the fingerprint stored.
        /// </summary>
        private G8CashSessionRecord ConfirmOpenAfterSuccessfulCall()
        {
            if (!this.operations.IsAllCafeSessionsOpen()) return this.Save(G8CashSessionStates.Unknown, "open_session_outcome_unknown");
            if (CashSumKopecks() != 0 || OpenOrders().Any(order => order.Id != this.plan.CleanupOrderId)) return this.Save(G8CashSessionStates.Unknown, "activity_detected_after_open");
            string fingerprint = this.CurrentSessionFingerprint();
            if (string.IsNullOrWhiteSpace(fingerprint)) return this.Save(G8CashSessionStates.Unknown, "opened_session_identity_missing");
            // This is where the session fingerprint first enters the journal. Later Save calls
            // without a fingerprint carry it forward.
            return this.Save(G8CashSessionStates.SessionOpened, "empty_session_opened", fingerprint);
        }
        /// <summary>
        /// A missing past record counts as safe. If the past lookup throws, the result is safe only
        /// when no live order exists, so a live deleted order with an unreadable past record is
        /// rejected. Unlike the other past checks, this one also rejects storned records.
        /// </summary>
        private bool PreviouslyCompletedCleanupIsSafe()
        {
            IOrder live = this.operations.TryGetOrderById(this.plan.CleanupOrderId);
            if (live != null && live.Status != OrderStatus.Deleted) return false;
            try
            {
                var past = this.operations.GetPastOrder(this.plan.CleanupOrderId);
                return past == null || (past.Deleted && past.Number == this.plan.CleanupOrderNumber && !past.Storned && (past.FiscalChequeNumbers == null || past.FiscalChequeNumbers.Count == 0) && PastMarkerMatches(past, this.plan.CleanupMarkerRunId));
            }
            catch { return live == null; }
        }
        /// <summary>
        /// Runs the G8 executor once and maps its result. Verified becomes CanaryVerified,
        /// FailedFinal stays FailedFinal, and any other state or a null result becomes Unknown. The
        /// detail embeds the executor state, which ResumeOwnedSession later matches against.
        /// </summary>
        private G8CashSessionRecord RunCanary(G8CashSessionRecord current)
        {
            var result = new G8Executor(this.config, this.engine).RunOnce(); if (result == null) return this.Save(G8CashSessionStates.Unknown, "g8_result_missing"); if (result.State == G8ExecutionStates.Verified) return this.Save(G8CashSessionStates.CanaryVerified, "g8_verified"); return this.Save(result.State == G8ExecutionStates.FailedFinal ? G8CashSessionStates.FailedFinal : G8CashSessionStates.Unknown, "g8_stopped_" + result.State);
        }
        /// <summary>
        /// Checks twice: before saving the close intent and again after it. A failure after the
        /// intent is already journaled is reported as Unknown, not FailedFinal. Whether
        /// CloseCafeSession throws or returns, the result is decided by RecoverClose.
        /// </summary>
        private G8CashSessionRecord CloseSession(G8CashSessionRecord current)
        {
            string reason;
            if (!this.CanCloseOwnedSession(current, out reason)) return this.Save(G8CashSessionStates.FailedFinal, reason);
            var intent = this.Save(G8CashSessionStates.CloseSending, "close_session_intent_persisted");
            if (!this.CanCloseOwnedSession(intent, out reason)) return this.Save(G8CashSessionStates.Unknown, "activity_after_close_intent_" + reason);
            try { this.operations.CloseCafeSession(this.operations.GetDefaultCredentials()); } catch { return this.RecoverClose(this.journal.Load()); } return this.RecoverClose(this.journal.Load());
        }
        /// <summary>
        /// The first failing check sets the reason. Closing requires every session open with no
        /// open order, the same register and number pairs, a cash sum equal to the plan's
        /// expectation, and a Verified executor journal whose order is the only authorised
        /// activity.
        /// </summary>
        private bool CanCloseOwnedSession(G8CashSessionRecord current, out string reason)
        {
            reason = null;
            if (!this.operations.IsAllCafeSessionsOpen() || OpenOrders().Any()) reason = "unrelated_open_activity_prevents_close";
            else if (!string.Equals(StableSessionIdentity(current.SessionFingerprint), StableSessionIdentity(this.CurrentSessionFingerprint()), StringComparison.Ordinal)) reason = "session_identity_changed_prevents_close";
            else if (this.CashSumKopecks() != this.plan.ExpectedCashSumKopecks) reason = "cash_sum_mismatch_prevents_close";
            else
            {
                var execution = new G8ExecutionJournal(null, this.plan.G8RunId.ToString("D"), null).Load();
                if (execution == null || execution.State != G8ExecutionStates.Verified || !OnlyAuthorizedOrdersInOwnedSession(execution.OrderId)) reason = "unrelated_closed_activity_prevents_close";
            }
            return reason == null;
        }
        /// <summary>
        /// Only checks that every session now reads as closed; the record passed in is not used.
        /// </summary>
        private G8CashSessionRecord RecoverClose(G8CashSessionRecord current)
        {
            if (!this.operations.IsAllCafeSessionsClosed()) return this.Save(G8CashSessionStates.Unknown, "close_session_outcome_unknown"); return this.Save(G8CashSessionStates.Complete, "session_closed_and_verified");
        }
        /// <summary>
        /// Filters out null entries and orders that are closed or deleted, leaving the orders
        /// treated as open activity.
        /// </summary>
        private IEnumerable<IOrder> OpenOrders() { return this.operations.GetOrders(false, false).Where(x => x != null && x.Status != OrderStatus.Closed && x.Status != OrderStatus.Deleted); }
        /// <summary>
        /// The marker is the order's external data under the run key. A missing or unparsable value
        /// never matches.
        /// </summary>
        private bool MarkerMatches(IOrder order, Guid runId) { Guid parsed; return Guid.TryParse(this.operations.TryGetOrderExternalDataByKey(order, "telmedex.g8.run"), out parsed) && parsed == runId; }
        /// <summary>
        /// Adds the cash sum of every register that has a session, converts to hundredths and
        /// rounds half away from zero. For example, 12.345 becomes 1234.5 and then 1235. Registers
        /// without a session add nothing.
        /// </summary>
        private long CashSumKopecks()
        {
            decimal sum = 0m;
            foreach (var register in this.operations.GetCashRegisterInfos())
            {
                var session = this.operations.TryGetCafeSessionByCashRegister(register);
                if (session != null) sum += this.operations.GetHostTerminalCafeSessionCashSum(session);
            }
            return decimal.ToInt64(decimal.Round(sum * 100m, 0, MidpointRounding.AwayFromZero));
        }
        private string CurrentSessionFingerprint()
        {
            // Each session becomes "registerId|number|openTicks". Entries are sorted ordinally so
            // register order does not matter, and joined with ";". With no sessions the result is
            // an empty string.
            var sessions = this.operations.GetCashRegisterInfos().Select(register => this.operations.TryGetCafeSessionByCashRegister(register)).Where(session => session != null).Select(session => session.CashRegister.Id.ToString("D") + "|" + session.Number + "|" + session.OpenTime.Ticks).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            return string.Join(";", sessions);
        }

        /// <summary>
        /// Looks at past orders from one minute before the earliest session opened to one minute
        /// past now, limited to the owned register and number pairs. Exactly one live, unstorned
        /// canary row with the G8 marker is required, plus at most one deleted cleanup row and
        /// nothing else. For example, canary plus cleanup gives 1 + 1 = 2 rows and passes; one
        /// extra row makes 3 and fails.
        /// </summary>
        private bool OnlyAuthorizedOrdersInOwnedSession(Guid canaryOrderId)
        {
            var sessions = this.operations.GetCashRegisterInfos().Select(register => this.operations.TryGetCafeSessionByCashRegister(register)).Where(session => session != null).ToArray();
            // With no session at all there is nothing owned, so the check fails.
            if (sessions.Length == 0) return false;
            var start = sessions.Min(session => session.OpenTime).AddMinutes(-1);
            var owned = new HashSet<string>(sessions.Select(session => session.CashRegister.Id.ToString("D") + "|" + session.Number), StringComparer.Ordinal);
            var pastOrders = this.operations.GetPastOrders(null, start, DateTime.Now.AddMinutes(1), false).Where(order => order != null && owned.Contains(order.CashRegister.Id.ToString("D") + "|" + order.CafeSessionNumber)).ToArray();
            int canaryRows = pastOrders.Count(order => order.OrderId == canaryOrderId && !order.Deleted && !order.Storned && PastMarkerMatches(order, this.plan.G8RunId));
            int cleanupRows = pastOrders.Count(order => order.OrderId == this.plan.CleanupOrderId && order.Number == this.plan.CleanupOrderNumber && order.Deleted && !order.Storned && (order.FiscalChequeNumbers == null || order.FiscalChequeNumbers.Count == 0) && PastMarkerMatches(order, this.plan.CleanupMarkerRunId));
            return canaryRows == 1 && cleanupRows <= 1 && pastOrders.Length == canaryRows + cleanupRows;
        }

        /// <summary>
        /// Uses the same window and session filter, but allows only zero rows or the single
        /// deleted, unstorned, cheque-free cleanup row with the cleanup marker.
        /// </summary>
        private bool OnlyAuthorizedCleanupInOwnedSession()
        {
            var sessions = this.operations.GetCashRegisterInfos().Select(register => this.operations.TryGetCafeSessionByCashRegister(register)).Where(session => session != null).ToArray();
            if (sessions.Length == 0) return false;
            var start = sessions.Min(session => session.OpenTime).AddMinutes(-1);
            var owned = new HashSet<string>(sessions.Select(session => session.CashRegister.Id.ToString("D") + "|" + session.Number), StringComparer.Ordinal);
            var pastOrders = this.operations.GetPastOrders(null, start, DateTime.Now.AddMinutes(1), false).Where(order => order != null && owned.Contains(order.CashRegister.Id.ToString("D") + "|" + order.CafeSessionNumber)).ToArray();
            return pastOrders.Length <= 1 && pastOrders.All(order => order.OrderId == this.plan.CleanupOrderId && order.Number == this.plan.CleanupOrderNumber && order.Deleted && !order.Storned && (order.FiscalChequeNumbers == null || order.FiscalChequeNumbers.Count == 0) && PastMarkerMatches(order, this.plan.CleanupMarkerRunId));
        }
        /// <summary>
        /// Past orders expose the marker through PublicExternalData under the same key. A missing
        /// dictionary, a missing key or a non-Guid value all fail.
        /// </summary>
        private static bool PastMarkerMatches(PastOrder order, Guid runId) { string raw; Guid parsed; return order != null && order.PublicExternalData != null && order.PublicExternalData.TryGetValue("telmedex.g8.run", out raw) && Guid.TryParse(raw, out parsed) && parsed == runId; }
        /// <summary>
        /// Drops the open-time part so comparisons depend only on register and session number. For
        /// example, "b|2|99;a|5|10" becomes "a|5;b|2". Entries with fewer than two parts are
        /// skipped.
        /// </summary>
        private static string StableSessionIdentity(string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(fingerprint)) return string.Empty;
            return string.Join(";", fingerprint.Split(';').Select(value => value.Split('|')).Where(parts => parts.Length >= 2).Select(parts => parts[0] + "|" + parts[1]).OrderBy(value => value, StringComparer.Ordinal));
        }
        /// <summary>
        /// Hashes the file of the executing assembly as lowercase hex without dashes and compares
        /// it, through FixedEquals, with the normalised approved hash. Any difference throws.
        /// </summary>
        private void ValidateBinary()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            string actual; using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (!G8CashSessionPlan.FixedEquals(actual, G8CashSessionPlan.Normalize(this.plan.ApprovedPluginSha256))) throw new InvalidOperationException("G8 coordinator binary SHA-256 mismatch.");
        }
        /// <summary>
        /// Writes a whole new record each time, stamped with the run id and plan hash. If no
        /// fingerprint is given, it copies the stored one from the last record. The result is
        /// whatever the journal's Save returns.
        /// </summary>
        private G8CashSessionRecord Save(string state, string detail, string sessionFingerprint = null)
        {
            var current = this.journal.Load();
            return this.journal.Save(new G8CashSessionRecord { CoordinatorRunId = this.plan.CoordinatorRunId, PlanSha256 = this.plan.PlanSha256, State = state, Detail = detail, SessionFingerprint = sessionFingerprint ?? current?.SessionFingerprint });
        }
    }
}
