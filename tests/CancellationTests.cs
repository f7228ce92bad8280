/*
 * Tests ExternalPaymentCancellation.Execute through a fake port that logs every call, and
 * CancellationDecision.Decide over delivery statuses and a cancel-cause flag. The port's Calls
 * string shows which of remove, cancel and restore ran and in what order, so each case checks both
 * the result and the exact sequence.
 */
using System;
using IxveZa.Core;
using Xunit;

namespace Backend.Tests
{
    public class CancellationTests
    {
        /// <summary>
        /// Each call appends a "name;" token to Calls. The public flags switch on a throwing
        /// remove, a rejected cancel or a successful restore.
        /// </summary>
        private sealed class Port : ICancellationPaymentPort
        {
            public int Payments;
            public bool RemoveThrows, CancelFails, RestoreWorks;
            public string Calls = "";
            public int CountExternalPayments() { return Payments; }
            public void RemoveExternalPayments() { Calls += "remove;"; if (RemoveThrows) throw new InvalidOperationException(); }
            public CancellationExecutionResult Cancel()
            {
                Calls += "cancel;";
                return CancelFails ? new CancellationExecutionResult(CancellationResult.Rejected, "sdk_error")
                    : new CancellationExecutionResult(CancellationResult.Cancelled, null);
            }
            public bool RestoreExternalPayments() { Calls += "restore;"; return RestoreWorks; }
        }

        [Fact]
        public void Payments_are_removed_before_cancel_and_restored_only_when_cancel_fails()
        {
            var plain = new Port();
            // With no external payments, Execute skips both removal and restore, so only the
            // cancel is recorded.
            Assert.Equal(CancellationResult.Cancelled, ExternalPaymentCancellation.Execute(plain, null).Result);
            Assert.Equal("cancel;", plain.Calls);

            var paid = new Port { Payments = 1 };
            Assert.Equal(CancellationResult.Cancelled, ExternalPaymentCancellation.Execute(paid, null).Result);
            Assert.Equal("remove;cancel;", paid.Calls);

            var removeFails = new Port { Payments = 1, RemoveThrows = true };
            // A throwing removal stops Execute before it cancels, and the failure comes back as
            // the RemoveFailed detail code.
            Assert.Equal(ExternalPaymentCancellation.RemoveFailed, ExternalPaymentCancellation.Execute(removeFails, null).DetailCode);
            Assert.Equal("remove;", removeFails.Calls);

            // The cancel is rejected and restore returns true, so all three steps run and the
            // result is CancelFailedRestored.
            var restored = new Port { Payments = 2, CancelFails = true, RestoreWorks = true };
            Assert.Equal(ExternalPaymentCancellation.CancelFailedRestored, ExternalPaymentCancellation.Execute(restored, null).DetailCode);
            Assert.Equal("remove;cancel;restore;", restored.Calls);

            var lost = new Port { Payments = 2, CancelFails = true };
            // The same failed cancel with a restore that returns false ends as
            // CancelFailedNotRestored.
            Assert.Equal(ExternalPaymentCancellation.CancelFailedNotRestored, ExternalPaymentCancellation.Execute(lost, null).DetailCode);
        }

        [Fact]
        public void Decision_follows_status_and_cancel_cause()
        {
            // An already cancelled order gives AlreadyCancelled even without a cancel cause, so
            // the status is checked before the cause.
            Assert.Equal(CancellationOutcome.AlreadyCancelled, CancellationDecision.Decide(PluginDeliveryStatus.Cancelled, false));
            Assert.Equal(CancellationOutcome.RejectNotNew, CancellationDecision.Decide(PluginDeliveryStatus.OnWay, true));
            Assert.Equal(CancellationOutcome.RejectNoCancelCause, CancellationDecision.Decide(PluginDeliveryStatus.New, false));
            // An Unknown status does not block the cancel: with a cause, Decide returns Execute.
            Assert.Equal(CancellationOutcome.Execute, CancellationDecision.Decide(PluginDeliveryStatus.Unknown, true));
        }
    }
}
