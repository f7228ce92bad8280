/*
 * Runs an embedded delivery worker inside the iiko Front plugin host. StartFromDefaultConfig loads
 * the config and picks a startup mode; only the normal mode builds the backend, journal, processor
 * and runners and starts two timers. Each timer callback enters callbackQuiescence, then its own
 * gate, then does one round. In a tick round, journal records are resumed, then orders are polled,
 * then cancellation and delivery-status rounds run. Dispose cancels the shared stop token and
 * waits for callbacks already inside the quiescence before releasing the backend. A feature whose
 * endpoint throws DeliveryEndpointUnsupportedException is switched off for the life of the host.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace IxveZa.Front
{
    /// <summary>
    /// Can only be created through StartFromDefaultConfig, because the constructor is private.
    /// </summary>
    public sealed class IxveZaWorkerHost : IDisposable
    {
        /// <summary>
        /// One token shared by every round; Dispose cancels it, and the catch filters use
        /// IsCancellationRequested on it to tell shutdown apart from other cancellations.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Core.SingleFlightGate tickGate = new Core.SingleFlightGate();
        private readonly Core.SingleFlightGate streetSyncGate = new Core.SingleFlightGate();
        private readonly Core.CallbackQuiescence callbackQuiescence = new Core.CallbackQuiescence();
        private Infrastructure.HmacDeliveryBackend backend;
        private Core.DeliveryProcessor processor;
        private Core.IDeliveryJournal journal;
        private CancellationRunner cancellationRunner;
        private Core.DeliveryStatusPoller deliveryStatusPoller;
        private StreetSyncRunner streetSyncRunner;
        private System.Threading.Timer timer;
        private System.Threading.Timer streetSyncTimer;
        /// <summary>
        /// Held as an int so Dispose can flip it with Interlocked.Exchange, and callbacks read it
        /// with Volatile.Read.
        /// </summary>
        private int disposed;
        /// <summary>
        /// These three flags are set only through DisableFeature and are never cleared, so a
        /// disabled round stays off until a new host is built.
        /// </summary>
        private bool cancellationFeatureDisabled;
        private bool deliveryStatusFeatureDisabled;
        private bool streetSyncFeatureDisabled;

        private IxveZaWorkerHost() { }
        public Core.PluginStartupMode StartupMode { get; private set; }

        public static IxveZaWorkerHost StartFromDefaultConfig()
        {
            var host = new IxveZaWorkerHost();
            try
            {
                host.Initialize(PluginConfig.Load());
                return host;
            }
            catch (Exception exception)
            {
                LogException("worker-host initialization", exception);
                // Dispose can run on a half-built host: any field Initialize did not reach is
                // still null, which is why Dispose uses null-conditional calls.
                host.Dispose();
                throw;
            }
        }

        private void Initialize(PluginConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            StartupMode = Core.PluginStartupModeResolver.Resolve(
                config.Enabled,
                config.Diagnostics != null && config.Diagnostics.Enabled);
            // In Diagnostics mode only the read-only mapping checks run; no backend, journal or
            // timer is created.
            if (StartupMode== Core.PluginStartupMode.Diagnostics)
            {
                RunMappingDiagnostics(config.Diagnostics.ToPlan(
                    config.HostTerminalGroupId,
                    config.HostTerminalId));
                Resto.Front.Api.PluginContext.Log.Info(
                    "IxveZa: read-only diagnostics complete; backend and create worker remain disabled.");
                return;
            }
            if (StartupMode== Core.PluginStartupMode.Disabled)
            {
                Resto.Front.Api.PluginContext.Log.Info(
                    "IxveZa: disabled by safe-install gate; no polling or iiko operations started.");
                return;
            }
            // Runs before anything is constructed, so a failed binding throws out of Initialize
            // with no backend open and no timer started.
            EnsureActiveHostBinding(config.HostTerminalGroupId, config.HostTerminalId);
            backend = new Infrastructure.HmacDeliveryBackend(config.Backend, null);
            journal = new Infrastructure.FileOrderJournal(
                config.JournalDirectory,
                new Infrastructure.DpapiCurrentUserProtector());
            var clock = new Core.SystemClock();
            var gateway = new IikoDeliveryGateway(
                config.PaymentTypeCodes,
                config.IikoCard51PaymentCodes);
            processor = new Core.DeliveryProcessor(
                backend,
                gateway,
                journal,
                clock,
                config.ApprovedConstraintCourseRecoveryOrderId == Guid.Empty
                    ? (Guid?)null : config.ApprovedConstraintCourseRecoveryOrderId,
                message => Resto.Front.Api.PluginContext.Log.Error(message));
            cancellationRunner = new CancellationRunner(
                backend,
                gateway,
                config.CancelCauseId == Guid.Empty ? (Guid?)null : config.CancelCauseId);
            deliveryStatusPoller = new Core.DeliveryStatusPoller(
                journal,
                gateway,
                backend,
                clock,
                message => Resto.Front.Api.PluginContext.Log.Error(message));
            streetSyncRunner = new StreetSyncRunner(
                new IikoStreetCatalog(),
                backend,
                new StreetSyncStateStore(config.JournalDirectory),
                config.StreetSyncHours,
                clock,
                message => Resto.Front.Api.PluginContext.Log.Info(message));

            // A zero due time fires the first tick at once. The period comes from PollSeconds;
            // under System.Threading.Timer rules, 0 fires the callback only once and a negative
            // value throws.
            timer = new Timer(
                _ => Tick(),
                null,
                TimeSpan.Zero,
                TimeSpan.FromSeconds(config.PollSeconds));
            // Street sync uses the same PollSeconds period as the delivery tick, but it has its
            // own gate, so a slow sync does not hold up delivery rounds.
            streetSyncTimer = new Timer(
                _ => StreetSyncTick(),
                null,
                TimeSpan.Zero,
                TimeSpan.FromSeconds(config.PollSeconds));
            Resto.Front.Api.PluginContext.Log.Info("IxveZa: embedded delivery worker initialized.");
        }

        private static void RunMappingDiagnostics(Core.MappingDiagnosticsPlan plan)
        {
            var result = Core.MappingDiagnostics.Run(plan, new IikoMappingCatalog());
            foreach (var check in result.Checks)
            {
                // Each check becomes one pipe-delimited line. Optional ids are added only when
                // present, and the detail is passed through SafeLogValue so it cannot add fields
                // or lines.
                string line =
                    "SOLROREX_PREFLIGHT|CHECK" +
                    "|status=" + check.Status.ToString().ToLowerInvariant() +
                    "|code=" + check.Code +
                    "|id=" + check.PrimaryId.ToString("D") +
                    (check.RelatedId.HasValue
                        ? "|relatedId=" + check.RelatedId.Value.ToString("D") : string.Empty) +
                    (check.GroupId.HasValue
                        ? "|groupId=" + check.GroupId.Value.ToString("D") : string.Empty) +
                    "|detail=" + SafeLogValue(check.Detail);
                // Any status other than Passed is logged as an error, so failed checks stand out
                // in the log.
                if (check.Status== Core.MappingCheckStatus.Passed)
                {
                    Resto.Front.Api.PluginContext.Log.Info(line);
                }
                else
                {
                    Resto.Front.Api.PluginContext.Log.Error(line);
                }
            }
            Resto.Front.Api.PluginContext.Log.Info(
                "SOLROREX_PREFLIGHT|SUMMARY" +
                "|mappingReady=" + result.IsMappingReady.ToString().ToLowerInvariant() +
                "|passed=" + result.PassedCount +
                "|failed=" + result.FailedCount);
        }

        private static void EnsureActiveHostBinding(
            Guid expectedTerminalGroupId,
            Guid expectedHostTerminalId)
        {
            var catalog = new IikoMappingCatalog();
            var group = catalog.CheckTerminalGroup(expectedTerminalGroupId);
            var terminal = catalog.CheckHostTerminal(expectedHostTerminalId);
            // Both the terminal group and the host terminal must pass. The message carries both
            // details so that either failure can be read from a single line.
            if (group.Status!= Core.MappingCheckStatus.Passed ||
                terminal.Status!= Core.MappingCheckStatus.Passed)
            {
                throw new InvalidOperationException(
                    "Active host binding failed: group=" + group.Detail +
                    ";terminal=" + terminal.Detail);
            }
            Resto.Front.Api.PluginContext.Log.Info(
                "SOLROREX_PREFLIGHT|ACTIVE_HOST" +
                "|groupId=" + expectedTerminalGroupId.ToString("D") +
                "|terminalId=" + expectedHostTerminalId.ToString("D") +
                "|connected=true");
        }

        /// <summary>
        /// Replaces pipes, which are the field separator, and line breaks, so a value stays inside
        /// one field of one line. For example, "a|b\nc" becomes "a;b c", and a null value becomes
        /// an empty field.
        /// </summary>
        private static string SafeLogValue(string value)
        {
            return (value ?? string.Empty)
                .Replace("|", ";")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }

        /// <summary>
        /// This is an async void timer callback, so every exception is caught in here; one that
        /// escaped would be unhandled on the thread pool. If TryEnter fails, the tick returns
        /// without doing any work.
        /// </summary>
        private async void Tick()
        {
            IDisposable quiescenceLease;
            if (!callbackQuiescence.TryEnter(out quiescenceLease)) return;
            using (quiescenceLease)
            {
                try
                {
                // The disposed check sits inside the lease, so a tick that entered just before
                // Dispose still leaves without starting a round.
                if (Volatile.Read(ref disposed) != 0) return;

                await tickGate.TryRunAsync(
                    RunTickAsync,
                    stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    LogException("worker tick", exception);
                }
            }
        }

        private async Task RunTickAsync()
        {
            if (Volatile.Read(ref disposed) != 0) return;
            // A record is picked up again while its state is unreported, or while it is in any
            // state other than CreatedVerified, ManualReview or RejectedFinal. For example,
            // CreatedVerified with StateReported false is resumed, while CreatedVerified with
            // StateReported true is skipped.
            var pending = journal.LoadAll().Where(x => !x.StateReported ||
                (x.State != Core.DeliveryJournalState.CreatedVerified
                    && x.State != Core.DeliveryJournalState.ManualReview
                    && x.State != Core.DeliveryJournalState.RejectedFinal));
            foreach (var record in pending)
            {
                stop.Token.ThrowIfCancellationRequested();
                // Each record has its own try, so one failing record is logged and the rest are
                // still resumed in the same tick.
                try { await processor.ResumeAsync(record, stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception) { LogException("delivery record", exception); }
            }
            // Not wrapped: an exception here ends the round before the cancellation and
            // delivery-status steps, and Tick logs it.
            await processor.PollOnceAsync(stop.Token).ConfigureAwait(false);
            if (!cancellationFeatureDisabled)
            {
                try
                {
                    await cancellationRunner.RunOnceAsync(stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    throw;
                }
                catch (Core.DeliveryEndpointUnsupportedException)
                {
                    DisableFeature(ref cancellationFeatureDisabled, "cancellation");
                }
                catch (Exception exception)
                {
                    LogException("cancellation round", exception);
                }
            }
            if (!deliveryStatusFeatureDisabled)
            {
                try
                {
                    await deliveryStatusPoller.PollOnceAsync(stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    throw;
                }
                catch (Core.DeliveryEndpointUnsupportedException)
                {
                    DisableFeature(ref deliveryStatusFeatureDisabled, "delivery-status");
                }
                catch (Exception exception)
                {
                    LogException("delivery-status round", exception);
                }
            }
        }

        /// <summary>
        /// Same entry pattern as Tick, but it goes through streetSyncGate, so street sync and
        /// delivery rounds are gated apart.
        /// </summary>
        private async void StreetSyncTick()
        {
            IDisposable quiescenceLease;
            if (!callbackQuiescence.TryEnter(out quiescenceLease)) return;
            using (quiescenceLease)
            {
                try
                {
                    if (Volatile.Read(ref disposed) != 0) return;
                    await streetSyncGate.TryRunAsync(RunStreetSyncAsync,
                        stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    LogException("street-sync round", exception);
                }
            }
        }

        private async Task RunStreetSyncAsync()
        {
            // Checked inside the gated run, so the disabled flag is read after any earlier sync
            // that set it has finished.
            if (streetSyncFeatureDisabled) return;
            try
            {
                await streetSyncRunner.SyncOnceAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                throw;
            }
            catch (Core.DeliveryEndpointUnsupportedException)
            {
                DisableFeature(ref streetSyncFeatureDisabled, "street-sync");
            }
            catch (Exception exception)
            {
                LogException("street-sync round", exception);
            }
        }

        public void Dispose()
        {
            // The exchange makes only the first call do the shutdown; later or concurrent calls
            // return at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Cancelling before waiting lets rounds already in progress see the token and stop
            // early, so CloseAndWait does not have to wait for a full round.
            stop.Cancel();
            timer?.Dispose();
            streetSyncTimer?.Dispose();
            // Await workers that were already inside iiko API/journal operations
            // before releasing the resources they use.
            callbackQuiescence.CloseAndWait();
            try { backend?.Dispose(); }
            finally
            {
                stop.Dispose();
                tickGate.Dispose();
                streetSyncGate.Dispose();
            }
            Resto.Front.Api.PluginContext.Log.Info("IxveZa: embedded delivery worker disposed.");
        }

        private static void LogException(string operation, Exception exception)
        {
            // FullName can be null for some types, so the short Name is used in its place. The
            // message goes through SafeLogValue to keep the line one record.
            string text = "IxveZa: " + operation + " failed" +
                "|exceptionType=" + (exception.GetType().FullName ?? exception.GetType().Name) +
                "|exceptionMessage=" + SafeLogValue(exception.Message);
            // Only the first inner exception is logged; deeper nesting is not walked.
            if (exception.InnerException != null)
            {
                text += "|innerExceptionType=" + (exception.InnerException.GetType().FullName
                        ?? exception.InnerException.GetType().Name) +
                    "|innerExceptionMessage=" + SafeLogValue(exception.InnerException.Message);
            }
            Resto.Front.Api.PluginContext.Log.Error(text);
        }

        /// <summary>
        /// The flag is passed by reference so one helper can set any of the three fields. An
        /// already-set flag returns before logging, so the notice is written only once.
        /// </summary>
        private static void DisableFeature(ref bool disabled, string feature)
        {
            if (disabled) return;
            disabled = true;
            Resto.Front.Api.PluginContext.Log.Info("IxveZa: " + feature +
                " endpoint unsupported; feature disabled until restart.");
        }
    }

    /// <summary>
    /// Runs one cancellation round: it claims one job from the backend, runs it through the gateway
    /// and reports the outcome back.
    /// </summary>
    internal sealed class CancellationRunner
    {
        private readonly Core.ICancellationBackend backend;
        private readonly IikoDeliveryGateway gateway;
        private readonly Guid? cancelCauseId;

        public CancellationRunner(
            Core.ICancellationBackend backend,
            IikoDeliveryGateway gateway,
            Guid? cancelCauseId)
        {
            this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
            this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            this.cancelCauseId = cancelCauseId;
        }

        public async Task RunOnceAsync(System.Threading.CancellationToken cancellationToken)
        {
            var claim = await backend.ClaimCancellationAsync(cancellationToken).ConfigureAwait(false);
            // A null claim means there is nothing to cancel this round, so no gateway call or
            // report is made.
            if (claim == null) return;
            var outcome = gateway.ExecuteCancellation(
                claim,
                cancelCauseId);
            // The event id is built from the order id, result and detail code. The claim token
            // from the claim is sent back with the report.
            var report = new Core.CancellationReport(
                claim.BackendOrderId,
                Core.DeliveryEventIds.ForCancellation(
                    claim.BackendOrderId,
                    outcome.Result,
                    outcome.DetailCode),
                claim.ClaimToken,
                outcome.Result,
                outcome.DetailCode);
            await backend.ReportCancellationAsync(report, cancellationToken).ConfigureAwait(false);
        }
    }
}
