/*
 * Takes delivery commands claimed from a backend and creates each one as an order in a POS through
 * a gateway. It then checks the created order against an expected fingerprint and reports every
 * state change back to the backend. PollOnceAsync claims a command and compares it with any
 * journal record for the same order ID. It then saves a record and hands it to ResumeAsync, which
 * moves the record one step forward based on its saved state. Each state change is written to the
 * journal around the external call it protects, so a restart found in CreateSending goes to a
 * read-back reconciliation instead of a normal create. Reports go through TryReportAsync, which
 * marks a record as reported only after the backend accepts it, and closes post-create records the
 * backend refuses with a conflict. The enums and interfaces below are the states, decisions and
 * ports this and neighbouring components use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;

namespace IxveZa.Core
{
    /// <summary>
    /// All collaborators are injected and readonly, and the class keeps no per-order fields. Every
    /// step therefore works only from the record passed in and what it saves to the journal.
    /// </summary>
    public sealed class DeliveryProcessor
    {
        /// <summary>
        /// Prefix put at the start of Detail when CloseAsBackendTerminal moves a
        /// ReconciliationRequired record to ManualReview. It is public, so it can be read outside
        /// the class.
        /// </summary>
        public const string BackendTerminalMarker = "BACKEND_TERMINAL: ";
        private readonly IDeliveryBackend backend;
        private readonly IDeliveryPosGateway pos;
        private readonly IDeliveryJournal journal;
        private readonly IClock clock;
        /// <summary>
        /// When set, this is the only order ID for which ReconcileAsync may issue one more create
        /// after a missing read-back. When null, that path is off.
        /// </summary>
        private readonly Guid? approvedConstraintCourseRecoveryOrderId;
        /// <summary>
        /// Optional sink used only by LogException. When it is null, failures are not logged
        /// anywhere.
        /// </summary>
        private readonly Action<string> logError;

        /// <summary>
        /// Required collaborators are checked here, so a missing one fails at construction rather
        /// than on the first poll.
        /// </summary>
        public DeliveryProcessor(
            IDeliveryBackend backend,
            IDeliveryPosGateway pos,
            IDeliveryJournal journal,
            IClock clock,
            Guid? approvedConstraintCourseRecoveryOrderId = null,
            Action<string> logError = null)
        {
            this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
            this.pos = pos ?? throw new ArgumentNullException(nameof(pos));
            this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // This is a nullable comparison: null passes, and only an explicit Guid.Empty throws.
            if (approvedConstraintCourseRecoveryOrderId == Guid.Empty)
            {
                throw new ArgumentException(
                    "Approved recovery order ID cannot be empty.",
                    nameof(approvedConstraintCourseRecoveryOrderId));
            }
            this.approvedConstraintCourseRecoveryOrderId = approvedConstraintCourseRecoveryOrderId;
            this.logError = logError;
        }

        /// <summary>
        /// Claims at most one command and runs one ResumeAsync step for it. It returns false only
        /// when the backend had nothing to claim, so a caller can keep polling while it returns
        /// true. Exceptions from ResumeAsync reach the caller.
        /// </summary>
        public async Task<bool> PollOnceAsync(CancellationToken cancellationToken)
        {
            var command = await backend.ClaimAsync(cancellationToken).ConfigureAwait(false);
            if (command == null)
            {
                return false;
            }
            // Validation runs before the journal is read or written, so nothing is saved for a
            // command that fails it.
            command.Validate();
            var existing = journal.TryLoad(command.OrderId);
            // A command claimed again for an existing order ID must carry the same backend order
            // ID and the same payload fingerprint. If either differs, the stored record is parked
            // for manual review and the new command is not processed. The method still returns
            // true because a command was consumed.
            if (existing != null
                && (existing.Command.BackendOrderId != command.BackendOrderId
                    || existing.ExpectedFingerprint != DeliveryFingerprint.FromCommand(command)))
            {
                // The stored command and actual fingerprint are kept; only the state, detail and
                // time change.
                journal.Save(existing.With(
                    DeliveryJournalState.ManualReview,
                    existing.ActualFingerprint,
                    "Different backend order or payload received for an existing deterministic iiko order ID.",
                    clock.UtcNow));
                return true;
            }
            // A matching re-claim builds on the stored record through WithCommand. A first claim
            // starts at Claimed, with the command's own fingerprint as the expected value and no
            // actual fingerprint or detail.
            var record = existing?.WithCommand(command, clock.UtcNow)
                ?? new DeliveryJournalRecord(
                    command,
                    DeliveryJournalState.Claimed,
                    DeliveryFingerprint.FromCommand(command),
                    null,
                    null,
                    clock.UtcNow,
                    false);
            // This save comes before any external step, so a crash inside ResumeAsync still leaves
            // a record to resume from.
            journal.Save(record);
            await ResumeAsync(record, cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Runs exactly one state step per call, chosen by record.State, and saves the outcome
        /// before returning. It is public, so a caller can also pass in records it loaded itself.
        /// </summary>
        public async Task ResumeAsync(DeliveryJournalRecord record, CancellationToken cancellationToken)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            switch (record.State)
            {
                // ReportAsync is not wrapped here. If the backend rejects the Prepared report, the
                // exception leaves ResumeAsync and the record stays Claimed for the next attempt.
                case DeliveryJournalState.Claimed:
                    await ReportAsync(record, DeliveryJournalState.Prepared, "MAPPING_READY", false, cancellationToken)
                        .ConfigureAwait(false);
                    journal.Save(record.With(DeliveryJournalState.Prepared, null, "Backend accepted prepared state.", clock.UtcNow));
                    return;

                case DeliveryJournalState.Prepared:
                    // This is the backoff for failed checkout resolution. A record saved with a
                    // "checkout retry: " detail at time t is skipped at t+45s and proceeds at
                    // t+60s, because 60 is not less than 60.
                    if (record.Detail != null
                        && record.Detail.StartsWith("checkout retry: ", StringComparison.Ordinal)
                        && clock.UtcNow - record.UpdatedAtUtc < TimeSpan.FromSeconds(60))
                    {
                        return;
                    }
                    CheckoutPlan resolvedPlan;
                    try
                    {
                        resolvedPlan = await pos.ResolveCheckoutPlanAsync(record.Command, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (CheckoutRejectedException exception)
                    {
                        // Only POS_TOTAL_MISMATCH is final and moves the order to RejectedFinal.
                        // Any other rejection code stays Prepared with a "checkout retry: "
                        // detail, which starts the 60-second backoff above.
                        if (exception.DetailCode != "POS_TOTAL_MISMATCH")
                        {
                            var retrying = record.With(
                                DeliveryJournalState.Prepared,
                                null,
                                "checkout retry: " + exception.DetailCode,
                                clock.UtcNow);
                            journal.Save(retrying);
                            LogException("resolve-checkout", record, DeliveryJournalState.Prepared, exception);
                            return;
                        }
                        // The rejection is saved before it is reported, so it survives a failed
                        // report. The RejectedFinal case later re-reports it using the stored
                        // Detail as the code.
                        var rejected = record.With(
                            DeliveryJournalState.RejectedFinal,
                            null,
                            exception.DetailCode,
                            clock.UtcNow);
                        journal.Save(rejected);
                        await TryReportAsync(
                                rejected,
                                DeliveryJournalState.RejectedFinal,
                                exception.DetailCode,
                                false,
                                cancellationToken)
                            .ConfigureAwait(false);
                        return;
                    }
                    catch (Exception exception)
                    {
                        // An unexpected resolution error also stays Prepared and is retried after
                        // the backoff. A failing journal save is only logged, so the original
                        // exception is still logged and the method returns normally.
                        try
                        {
                            journal.Save(record.With(
                                DeliveryJournalState.Prepared,
                                null,
                                "checkout retry: internal",
                                clock.UtcNow));
                        }
                        catch (Exception journalException)
                        {
                            LogException(
                                "resolve-checkout-journal-save",
                                record,
                                DeliveryJournalState.Prepared,
                                journalException);
                        }
                        LogException("resolve-checkout", record, DeliveryJournalState.Prepared, exception);
                        return;
                    }
                    // The CREATE_INTENT report must succeed before the record is marked
                    // CreateSending. If the report throws, the record stays Prepared and the
                    // resolved plan is discarded, so it is resolved again on the next call.
                    await ReportAsync(record, DeliveryJournalState.CreateSending, "CREATE_INTENT", false, cancellationToken)
                        .ConfigureAwait(false);
                    var sending = record.With(
                        DeliveryJournalState.CreateSending,
                        null,
                        "Durably marked immediately before the SDK create call.",
                        clock.UtcNow);
                    // This save is the crash barrier. Once it is persisted, a restart lands in the
                    // CreateSending case, which reconciles by reading instead of creating.
                    journal.Save(sending);
                    // The POS is read by the record's deterministic order ID before creating. An
                    // order that already exists is verified instead of being created a second
                    // time.
                    var existing = await pos.TryReadAsync(record.Command, cancellationToken).ConfigureAwait(false);
                    if (existing != null)
                    {
                        await VerifyAndReportAsync(sending, existing, "Found by deterministic order ID before create.", false, cancellationToken)
                            .ConfigureAwait(false);
                        return;
                    }
                    try
                    {
                        // Any exception from the create call is treated as an uncertain outcome,
                        // because the POS may have committed anyway. The exception's short type
                        // name is stored in Detail, and ReconcileAsync compares that text against
                        // its recovery triggers.
                        await pos.SubmitCreateOnceAsync(record.Command, record.ExpectedFingerprint, resolvedPlan, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        // The SDK adapter owns the create code path. Do not retry it here.
                        var uncertain = sending.With(
                            DeliveryJournalState.ReconciliationRequired,
                            null,
                            "Submit outcome is uncertain: " + exception.GetType().Name,
                            clock.UtcNow);
                        journal.Save(uncertain);
                        LogException(
                            "submit-create",
                            sending,
                            DeliveryJournalState.ReconciliationRequired,
                            exception);
                        await TryReportAsync(
                                uncertain,
                                DeliveryJournalState.ReconciliationRequired,
                                "SUBMIT_UNCERTAIN",
                                false,
                                cancellationToken)
                            .ConfigureAwait(false);
                        return;
                    }
                    // Fresh read-back after the create. A missing order does not count as a
                    // failure; it moves the record to ReconciliationRequired.
                    var snapshot = await pos.TryReadAsync(record.Command, cancellationToken).ConfigureAwait(false);
                    if (snapshot == null)
                    {
                        var missing = sending.With(
                            DeliveryJournalState.ReconciliationRequired,
                            null,
                            "Fresh read-back did not find the order after submit.",
                            clock.UtcNow);
                        journal.Save(missing);
                        await TryReportAsync(
                                missing,
                                DeliveryJournalState.ReconciliationRequired,
                                "READBACK_MISSING",
                                false,
                                cancellationToken)
                            .ConfigureAwait(false);
                        return;
                    }
                    await VerifyAndReportAsync(sending, snapshot, "Fresh read-back after SubmitChanges.", false, cancellationToken)
                        .ConfigureAwait(false);
                    return;

                // A record found in CreateSending means an earlier run stopped after marking the
                // create but before finishing it, so the create is not repeated. TerminalConflict
                // means CloseAsBackendTerminal has already closed the record, so reconciling is
                // skipped. A merely failed report still goes on to reconcile.
                case DeliveryJournalState.CreateSending:
                    var pending = record.With(
                        DeliveryJournalState.ReconciliationRequired,
                        null,
                        "Recovered after create_sending; create will not be retried.",
                        clock.UtcNow);
                    journal.Save(pending);
                    if (await TryReportAsync(
                            pending,
                            DeliveryJournalState.ReconciliationRequired,
                            "RESTART_AFTER_SEND",
                            false,
                            cancellationToken)
                        .ConfigureAwait(false) == ReportOutcome.TerminalConflict)
                    {
                        return;
                    }
                    await ReconcileAsync(pending, cancellationToken).ConfigureAwait(false);
                    return;

                case DeliveryJournalState.ReconciliationRequired:
                    // Each resume of this state reports RECONCILING again and retries the read.
                    // This repeats until the order is found or a terminal conflict closes the
                    // record.
                    var reportOutcome = await TryReportAsync(
                            record,
                            DeliveryJournalState.ReconciliationRequired,
                            "RECONCILING",
                            false,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (reportOutcome == ReportOutcome.TerminalConflict)
                    {
                        return;
                    }
                    await ReconcileAsync(record, cancellationToken).ConfigureAwait(false);
                    return;

                // A verified record is re-reported only while it is unmarked. IsReconciliation
                // recovers the reconciliation flag from the Detail prefix, so a retry gets the
                // same StableEventId as the first attempt.
                case DeliveryJournalState.CreatedVerified:
                    if (record.StateReported)
                    {
                        return;
                    }
                    await TryReportAsync(
                            record,
                            DeliveryJournalState.CreatedVerified,
                            "FINGERPRINT_OK",
                            IsReconciliation(record),
                            cancellationToken)
                        .ConfigureAwait(false);
                    return;

                // ManualReview is reported with reconciliation set to true, the same flag
                // VerifyAndReportAsync uses for this state, so retries keep the same event ID.
                case DeliveryJournalState.ManualReview:
                    if (record.StateReported)
                    {
                        return;
                    }
                    await TryReportAsync(
                            record,
                            DeliveryJournalState.ManualReview,
                            "FINGERPRINT_MISMATCH",
                            true,
                            cancellationToken)
                        .ConfigureAwait(false);
                    return;

                // For rejections the stored Detail holds the POS detail code, for example
                // POS_TOTAL_MISMATCH, and that code is sent again as the detail code.
                case DeliveryJournalState.RejectedFinal:
                    if (record.StateReported)
                    {
                        return;
                    }
                    await TryReportAsync(
                            record,
                            DeliveryJournalState.RejectedFinal,
                            record.Detail,
                            false,
                            cancellationToken)
                        .ConfigureAwait(false);
                    return;

                default:
                    // This is reached only by an enum value outside the seven declared states, for
                    // example one cast from an integer.
                    throw new InvalidOperationException("Unknown delivery journal state: " + record.State);
            }
        }

        /// <summary>
        /// Reads the order by its deterministic ID. If it is found, it is verified with
        /// reconciliation set to true. If it is not found, the record normally just gets a detail
        /// update and waits for the next resume. The exception is the approved recovery order,
        /// which gets one create call per pass through that branch, with no checkout plan.
        /// </summary>
        private async Task ReconcileAsync(DeliveryJournalRecord record, CancellationToken cancellationToken)
        {
            var snapshot = await pos.TryReadAsync(record.Command, cancellationToken).ConfigureAwait(false);
            if (snapshot == null)
            {
                // Both conditions must hold: the configured order ID must match, and Detail must
                // be one of two exact strings. Example: a submit that threw
                // ConstraintViolationException stored "Submit outcome is uncertain:
                // ConstraintViolationException", which matches here when the order ID is the
                // approved one.
                if (approvedConstraintCourseRecoveryOrderId == record.Command.OrderId
                    && (string.Equals(
                            record.Detail,
                            "Submit outcome is uncertain: ConstraintViolationException",
                            StringComparison.Ordinal)
                        || string.Equals(
                            record.Detail,
                            "No order found during reconciliation; creation was not retried.",
                            StringComparison.Ordinal)))
                {
                    // The intent is saved before the call, and its detail matches neither trigger
                    // string. A crash during the create therefore leads the next reconcile into
                    // the plain missing-order path.
                    var recoveryIntent = record.With(
                        DeliveryJournalState.ReconciliationRequired,
                        null,
                        "Approved constraint-course recovery intent persisted; create will not be retried after this call.",
                        clock.UtcNow);
                    journal.Save(recoveryIntent);
                    try
                    {
                        // Null is passed for the checkout plan, unlike the Prepared path, which
                        // passes the plan it resolved.
                        await pos.SubmitCreateOnceAsync(
                                recoveryIntent.Command,
                                recoveryIntent.ExpectedFingerprint,
                                null,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        journal.Save(recoveryIntent.With(
                            DeliveryJournalState.ReconciliationRequired,
                            null,
                            "Approved constraint-course recovery outcome uncertain: "
                                + exception.GetType().Name
                                + "; create will not be retried.",
                            clock.UtcNow));
                        LogException(
                            "approved-recovery-create",
                            recoveryIntent,
                            DeliveryJournalState.ReconciliationRequired,
                            exception);
                        return;
                    }
                    var recoveredSnapshot = await pos
                        .TryReadAsync(recoveryIntent.Command, cancellationToken)
                        .ConfigureAwait(false);
                    if (recoveredSnapshot == null)
                    {
                        journal.Save(recoveryIntent.With(
                            DeliveryJournalState.ReconciliationRequired,
                            null,
                            "Approved constraint-course recovery read-back missing; create will not be retried.",
                            clock.UtcNow));
                        return;
                    }
                    await VerifyAndReportAsync(
                            recoveryIntent,
                            recoveredSnapshot,
                            "Recovered after approved pre-commit course correction.",
                            true,
                            cancellationToken)
                        .ConfigureAwait(false);
                    return;
                }
                // This detail text is one of the two recovery trigger strings checked above.
                journal.Save(record.With(
                    DeliveryJournalState.ReconciliationRequired,
                    null,
                    "No order found during reconciliation; creation was not retried.",
                    clock.UtcNow));
                return;
            }
            await VerifyAndReportAsync(record, snapshot, "Recovered by deterministic order ID without retrying create.", true, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Compares the fingerprint expected from the claim with one computed from the POS
        /// snapshot, using ordinal comparison so any character difference counts as a mismatch. On
        /// a match the record becomes CreatedVerified and stores the actual fingerprint. On a
        /// mismatch it ends in ManualReview.
        /// </summary>
        private async Task VerifyAndReportAsync(
            DeliveryJournalRecord record,
            DeliverySnapshot snapshot,
            string detail,
            bool reconciliation,
            CancellationToken cancellationToken)
        {
            var actual = DeliveryFingerprint.FromSnapshot(snapshot);
            if (!string.Equals(record.ExpectedFingerprint, actual, StringComparison.Ordinal))
            {
                var manual = record.With(
                    DeliveryJournalState.ManualReview,
                    actual,
                    "RECONCILIATION: " + detail + " Fingerprint mismatch.",
                    clock.UtcNow);
                // On a first, non-reconciliation check, a mismatch first passes through
                // ReconciliationRequired, reported with ReportAsync. If that report throws, the
                // saved ReconciliationRequired record is reconciled on the next resume and comes
                // back here with reconciliation set to true.
                if (!reconciliation)
                {
                    var reconciliationRequired = record.With(
                        DeliveryJournalState.ReconciliationRequired,
                        actual,
                        detail + " Fingerprint mismatch.",
                        clock.UtcNow);
                    journal.Save(reconciliationRequired);
                    await ReportAsync(
                            reconciliationRequired,
                            DeliveryJournalState.ReconciliationRequired,
                            "FINGERPRINT_MISMATCH",
                            false,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                journal.Save(manual);
                await TryReportAsync(manual, DeliveryJournalState.ManualReview, "FINGERPRINT_MISMATCH", true, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            // Reconciliation results get a "RECONCILIATION: " prefix, which IsReconciliation reads
            // later. Example: "RECONCILIATION: Recovered by deterministic order ID without
            // retrying create. Fingerprint verified."
            var verified = record.With(
                DeliveryJournalState.CreatedVerified,
                actual,
                (reconciliation ? "RECONCILIATION: " : string.Empty)
                + detail
                + " Fingerprint verified.",
                clock.UtcNow);
            journal.Save(verified);
            await TryReportAsync(verified, DeliveryJournalState.CreatedVerified, "FINGERPRINT_OK", reconciliation, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Reports a state without throwing and turns the result into a ReportOutcome. Callers in
        /// ResumeAsync use TerminalConflict to skip reconciliation.
        /// </summary>
        private async Task<ReportOutcome> TryReportAsync(
            DeliveryJournalRecord record,
            DeliveryJournalState state,
            string detailCode,
            bool reconciliation,
            CancellationToken cancellationToken)
        {
            try
            {
                await ReportAsync(record, state, detailCode, reconciliation, cancellationToken).ConfigureAwait(false);
                // Mark the state as reported only after the backend acknowledged it. Failed
                // reports stay unmarked and are retried through the re-report paths.
                if (record.State == state)
                {
                    journal.Save(record.MarkReported(clock.UtcNow));
                }
                return ReportOutcome.Reported;
            }
            catch (DeliveryBackendConflictException conflict)
            when (IsPostCreateState(record.State) && record.State == state)
            {
                // The backend permanently refuses this post-create state, so re-reporting the
                // same state event can never succeed. Close the record as terminal and log the
                // closure instead of retrying forever.
                CloseAsBackendTerminal(record, detailCode, conflict);
                // TerminalConflict tells the CreateSending and ReconciliationRequired cases that
                // the record is closed and must not be reconciled.
                return ReportOutcome.TerminalConflict;
            }
            catch (Exception exception)
            {
                // Any other failure, including a conflict that fails the filter, is logged and
                // returned as Failed. Nothing is saved, so the record stays unmarked.
                LogException("report-state-" + detailCode, record, state, exception);
                return ReportOutcome.Failed;
            }
        }

        /// <summary>
        /// Lists the four states TryReportAsync may close on a backend conflict; Claimed, Prepared
        /// and CreateSending are not among them.
        /// </summary>
        private static bool IsPostCreateState(DeliveryJournalState state)
        {
            return state == DeliveryJournalState.ReconciliationRequired
                || state == DeliveryJournalState.CreatedVerified
                || state == DeliveryJournalState.ManualReview
                || state == DeliveryJournalState.RejectedFinal;
        }

        /// <summary>
        /// The ReconciliationRequired case in ResumeAsync re-reports without checking
        /// StateReported, so a record in that state is moved to ManualReview with the marker and
        /// its old detail. Records in any other state keep their state and are only marked
        /// reported. Example detail: "BACKEND_TERMINAL: backend refused repeat state report
        /// (RECONCILING); previous detail: No order found during reconciliation; creation was not
        /// retried."
        /// </summary>
        private void CloseAsBackendTerminal(
            DeliveryJournalRecord record,
            string detailCode,
            Exception conflict)
        {
            // Persist OUTSIDE the protection of the report's own try/catch: this is the last line
            // of defense against an unbounded retry loop, so a second journal-save failure must
            // stay visible instead of being swallowed again.
            try
            {
                var closed = record.State == DeliveryJournalState.ReconciliationRequired
                    ? record.With(
                        DeliveryJournalState.ManualReview,
                        record.ActualFingerprint,
                        BackendTerminalMarker
                            + "backend refused repeat state report ("
                            + detailCode
                            + "); previous detail: "
                            + record.Detail,
                        clock.UtcNow)
                    : record;
                journal.Save(closed.MarkReported(clock.UtcNow));
            }
            catch (Exception journalException)
            {
                // When this save fails, only the journal exception is logged, and the log line for
                // the conflict itself is skipped.
                LogException("close-terminal-journal-save", record, record.State, journalException);
                return;
            }
            LogException(
                "report-state-" + detailCode + "-terminal-conflict-closed",
                record,
                record.State,
                conflict);
        }

        /// <summary>
        /// Writes one pipe-separated line, and silently does nothing when the sink, record or
        /// exception is null. Example: "IxveZa: submit-create
        /// failed|orderId=…|state=create_sending|nextState=reconciliation_required|exceptionType=System.TimeoutException|exceptionMessage=…".
        /// The state field comes from the record, and nextState comes from the parameter.
        /// </summary>
        private void LogException(
            string operation,
            DeliveryJournalRecord record,
            DeliveryJournalState state,
            Exception exception)
        {
            if (logError == null || record == null || exception == null)
            {
                return;
            }
            var message = "IxveZa: " + operation + " failed"
                + "|orderId=" + record.Command.OrderId.ToString("D")
                + "|state=" + ToWireState(record.State)
                + "|nextState=" + ToWireState(state)
                + "|exceptionType=" + ExceptionTypeName(exception)
                + "|exceptionMessage=" + SafeLogValue(exception.Message);
            // Only one level of inner exception is added.
            if (exception.InnerException != null)
            {
                message += "|innerExceptionType=" + ExceptionTypeName(exception.InnerException)
                    + "|innerExceptionMessage=" + SafeLogValue(exception.InnerException.Message);
            }
            // Exceptions thrown by the sink are swallowed. Exceptions from building the message,
            // such as ToWireState rejecting an unknown state, are not caught here.
            try
            {
                logError(message);
            }
            catch
            {
                // Logging must never change delivery recovery behavior.
            }
        }

        private static string ExceptionTypeName(Exception exception)
        {
            // FullName can be null for some types, for example generic parameters, so the short
            // name is the fallback.
            return exception.GetType().FullName ?? exception.GetType().Name;
        }

        private static string SafeLogValue(string value)
        {
            // Pipes become semicolons so a message cannot add fake fields, and line breaks become
            // spaces so the entry stays on one line. Example: "a|b\nc" becomes "a;b c", and "\r\n"
            // becomes two spaces.
            return (value ?? string.Empty)
                .Replace("|", ";")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }

        /// <summary>
        /// The event ID depends only on the backend order, the state and the reconciliation flag,
        /// not on the detail code or the time. Repeated reports of the same state therefore carry
        /// the same ID. Backend exceptions reach the caller unchanged.
        /// </summary>
        private Task ReportAsync(
            DeliveryJournalRecord record,
            DeliveryJournalState state,
            string detailCode,
            bool reconciliation,
            CancellationToken cancellationToken)
        {
            return backend.ReportStateAsync(
                new DeliveryStateEvent(
                    StableEventId(
                        record.Command.BackendOrderId,
                        state,
                        reconciliation),
                    record.Command.BackendOrderId,
                    record.Command.Source,
                    state,
                    record.Command.ClaimToken,
                    detailCode,
                    record.Command.OrderId,
                    record.Command.DeliveryId,
                    reconciliation),
                cancellationToken);
        }

        /// <summary>
        /// Builds a deterministic GUID from the SHA-256 of "backendOrderId:State:Flag", for example
        /// "&lt;guid&gt;:Prepared:False", using the enum name and the bool's "True" or "False". The
        /// first 16 hash bytes are kept, and the version and variant bits are set in the style of a
        /// name-based RFC 4122 UUID.
        /// </summary>
        private static Guid StableEventId(Guid backendOrderId, DeliveryJournalState state, bool reconciliation)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(
                    backendOrderId.ToString("D") + ":" + state + ":" + reconciliation);
                var guidBytes = sha.ComputeHash(bytes).Take(16).ToArray();
                // Keeps the low nibble and sets the high nibble to 5. In the .NET Guid byte order,
                // byte 7 is the high byte of the third group, so the third group of the printed
                // GUID starts with 5.
                guidBytes[7] = (byte)((guidBytes[7] & 0x0f) | 0x50);
                // Keeps the low six bits and sets the top two to binary 10, the RFC 4122 variant.
                guidBytes[8] = (byte)((guidBytes[8] & 0x3f) | 0x80);
                return new Guid(guidBytes);
            }
        }

        /// <summary>
        /// True when Detail starts with the "RECONCILIATION: " prefix that VerifyAndReportAsync
        /// writes on reconciliation paths.
        /// </summary>
        private static bool IsReconciliation(DeliveryJournalRecord record)
        {
            return record.Detail != null
                && record.Detail.StartsWith("RECONCILIATION:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Gives the snake_case state names used in log lines. Any unlisted value throws instead of
        /// producing a name.
        /// </summary>
        public static string ToWireState(DeliveryJournalState state)
        {
            switch (state)
            {
                case DeliveryJournalState.Prepared: return "prepared";
                case DeliveryJournalState.CreateSending: return "create_sending";
                case DeliveryJournalState.CreatedVerified: return "created_verified";
                case DeliveryJournalState.ReconciliationRequired: return "reconciliation_required";
                case DeliveryJournalState.ManualReview: return "manual_review";
                case DeliveryJournalState.RejectedFinal: return "rejected_final";
                case DeliveryJournalState.Claimed: return "claimed";
                default: throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }
        }

        private enum ReportOutcome
        {
            Reported,
            Failed,
            TerminalConflict,
        }
    }

    public enum CancellationOutcome
    {
        Execute,
        AlreadyCancelled,
        RejectNotNew,
        RejectNoCancelCause,
    }

    public enum CancellationResult
    {
        Cancelled,
        Rejected,
    }

    public enum CheckoutPaymentApplication
    {
        ExternalProcessed,
        Preliminary,
    }

    public enum DeliveryClientExistence
    {
        Existing,
        New,
    }

    public enum DeliveryJournalState
    {
        Claimed,
        Prepared,
        CreateSending,
        CreatedVerified,
        ReconciliationRequired,
        ManualReview,
        RejectedFinal,
    }

    public enum DeliveryOrderServiceType
    {
        DeliveryByCourier,
        DeliveryByClient,
    }

    public enum DeliveryStatusPollDecision
    {
        Skip,
        StopTrackingTooOld,
        StopTrackingTerminal,
        NoChange,
        Report,
    }

    public interface ICancellationBackend
    {
        Task<CancellationClaim> ClaimCancellationAsync(CancellationToken cancellationToken);

        Task ReportCancellationAsync(CancellationReport report, CancellationToken cancellationToken);
    }

    public interface ICancellationPaymentPort
    {
        int CountExternalPayments();

        void RemoveExternalPayments();

        CancellationExecutionResult Cancel();

        bool RestoreExternalPayments();
    }

    /// <summary>
    /// Every timestamp and the 60-second checkout backoff in DeliveryProcessor come from this clock
    /// rather than from the system time directly.
    /// </summary>
    public interface IClock
    {
        DateTime UtcNow { get; }
    }

    public interface IDeliveryBackend
    {
        /// <summary>
        /// PollOnceAsync treats a null result as "nothing to claim" and returns false.
        /// </summary>
        Task<DeliveryClaimCommand> ClaimAsync(CancellationToken cancellationToken);

        /// <summary>
        /// DeliveryProcessor catches DeliveryBackendConflictException from this call and treats it
        /// as a permanent refusal for post-create states.
        /// </summary>
        Task ReportStateAsync(DeliveryStateEvent stateEvent, CancellationToken cancellationToken);
    }

    public interface IDeliveryJournal
    {
        /// <summary>
        /// DeliveryProcessor treats null as "no record for this order ID" and starts a new one.
        /// </summary>
        DeliveryJournalRecord TryLoad(Guid orderId);

        IReadOnlyList<DeliveryJournalRecord> LoadAll();

        void Save(DeliveryJournalRecord record);
    }

    public interface IDeliveryPosGateway
    {
        /// <summary>
        /// Null means no order exists under the command's deterministic ID. DeliveryProcessor then
        /// marks the record as needing reconciliation rather than creating again.
        /// </summary>
        Task<DeliverySnapshot> TryReadAsync(DeliveryClaimCommand command, CancellationToken cancellationToken);

        /// <summary>
        /// DeliveryProcessor reads CheckoutRejectedException.DetailCode from this call to choose
        /// between retrying and a final rejection.
        /// </summary>
        Task<CheckoutPlan> ResolveCheckoutPlanAsync(DeliveryClaimCommand command, CancellationToken cancellationToken);

        Task SubmitCreateOnceAsync(
            DeliveryClaimCommand command,
            string expectedFingerprint,
            CheckoutPlan resolvedPlan,
            CancellationToken cancellationToken);
    }

    public interface IDeliveryStatusBackend
    {
        Task ReportDeliveryStatusAsync(DeliveryStatusEvent statusEvent, CancellationToken cancellationToken);
    }

    public interface IDeliveryStatusReader
    {
        PluginDeliveryStatus? TryReadStatus(Guid iikoOrderId);
    }

    public interface IMappingCatalog
    {
        MappingProbe CheckTerminalGroup(Guid expectedTerminalGroupId);

        MappingProbe CheckHostTerminal(Guid expectedHostTerminalId);

        MappingProbe CheckOrderType(Guid orderTypeId, DeliveryOrderServiceType expectedServiceType);

        MappingProbe CheckOperatorUser(Guid operatorUserId);

        MappingProbe CheckProduct(Guid productId, Guid? productSizeId);

        MappingProbe CheckProductSizeRelation(Guid productId, Guid productSizeId);

        MappingProbe CheckModifierRelation(Guid productId, Guid modifierProductId, Guid? productGroupId);
    }

    public interface IStreetCatalog
    {
        IReadOnlyList<StreetSnapshotItem> ReadActive();
    }

    public interface IStreetSyncBackend
    {
        Task SyncStreetsAsync(
            IEnumerable<StreetSnapshotItem> streets,
            DateTime snapshotAtUtc,
            CancellationToken cancellationToken);
    }

    public enum MappingCheckStatus
    {
        Passed,
        Missing,
        Unusable,
        Unsupported,
    }

    public enum PluginDeliveryStatus
    {
        Unconfirmed,
        New,
        Waiting,
        OnWay,
        Delivered,
        Closed,
        Cancelled,
        Unknown,
    }

    public enum PluginStartupMode
    {
        Disabled,
        Diagnostics,
        Active,
    }

    public enum SelectiveDiscountApplication
    {
        ApplySelectively,
        OrderLevelOnly,
    }
}
