/*
 * Tests DeliveryProcessor's journaled lifecycle: claim, prepare, send once, then verify against
 * the fingerprint stored on the order. It also covers uncertain submits, restarts mid-send,
 * checkout rejections, backend conflicts and a second payload for an order id already seen. xUnit
 * builds a new instance for each test, so the fakes start empty every time. ClaimAndRun polls once
 * and then resumes the journaled record, which is the order the processor needs to get from claim
 * to verification.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveZa.Core;
using Xunit;

namespace Backend.Tests
{
    public class DeliveryProcessorTests
    {
        /// <summary>
        /// All processors in one test share these fakes, so a later processor sees what an earlier
        /// one left behind.
        /// </summary>
        private readonly FakeBackend backend = new FakeBackend();
        private readonly FakePos pos = new FakePos();
        private readonly MemoryJournal journal = new MemoryJournal();
        private readonly FakeClock clock = new FakeClock();

        private DeliveryProcessor Processor(Guid? recovery = null)
        {
            return new DeliveryProcessor(backend, pos, journal, clock, recovery);
        }

        /// <summary>
        /// PollOnceAsync claims and journals the command, and ResumeAsync drives that record on.
        /// The record is then read back from the journal.
        /// </summary>
        private async Task<DeliveryJournalRecord> ClaimAndRun(DeliveryClaimCommand command)
        {
            backend.Claims.Enqueue(command);
            var processor = Processor();
            // True means a claim was taken from the queue.
            Assert.True(await processor.PollOnceAsync(CancellationToken.None));
            await processor.ResumeAsync(journal.TryLoad(command.OrderId), CancellationToken.None);
            return journal.TryLoad(command.OrderId);
        }

        [Fact]
        public async Task Claim_is_prepared_created_once_and_verified()
        {
            var command = Commands.Create();
            var record = await ClaimAndRun(command);

            Assert.Equal(DeliveryJournalState.CreatedVerified, record.State);
            Assert.True(record.StateReported);
            Assert.Equal("prepared:MAPPING_READY,create_sending:CREATE_INTENT,created_verified:FINGERPRINT_OK", backend.Trail());
            // Resuming a record that is already verified does nothing: there is still one submit
            // and three events.
            await Processor().ResumeAsync(record, CancellationToken.None);
            Assert.Equal(1, pos.Submits);
            Assert.Equal(3, backend.Events.Count);
            // With the queue empty, polling reports no claim.
            Assert.False(await Processor().PollOnceAsync(CancellationToken.None));
        }

        [Fact]
        public async Task Uncertain_submit_is_never_retried()
        {
            // The submit throws TimeoutException, so it is unknown whether the order exists. The
            // record goes to reconciliation rather than being sent again.
            pos.ThrowOnSubmit = true;
            var command = Commands.Create();
            var record = await ClaimAndRun(command);

            Assert.Equal(DeliveryJournalState.ReconciliationRequired, record.State);
            Assert.EndsWith("reconciliation_required:SUBMIT_UNCERTAIN", backend.Trail());
            // Reconciliation finds no order, because the throwing submit stored none, yet it still
            // does not submit a second time.
            await Processor().ResumeAsync(record, CancellationToken.None);
            Assert.Equal(1, pos.Submits);
            Assert.Equal("No order found during reconciliation; creation was not retried.", journal.TryLoad(command.OrderId).Detail);
        }

        [Fact]
        public async Task Restart_after_create_sending_reconciles_without_creating()
        {
            var command = Commands.Create();
            var expected = DeliveryFingerprint.FromCommand(command);
            // The order already sits at the POS with a matching fingerprint, as if the process
            // stopped after sending but before journaling the result.
            pos.Orders[command.OrderId] = FakePos.Snapshot(command, expected);
            var sending = new DeliveryJournalRecord(command, DeliveryJournalState.CreateSending, expected, null, null, clock.UtcNow);

            await Processor().ResumeAsync(sending, CancellationToken.None);

            var record = journal.TryLoad(command.OrderId);
            Assert.Equal(DeliveryJournalState.CreatedVerified, record.State);
            Assert.Equal(0, pos.Submits);
            // The restart is first reported as reconciliation with RESTART_AFTER_SEND, then
            // verified without any submit.
            Assert.Equal("reconciliation_required:RESTART_AFTER_SEND,created_verified:FINGERPRINT_OK", backend.Trail());
            Assert.True(backend.Events.Last().Reconciliation);
        }

        [Fact]
        public async Task Fingerprint_mismatch_goes_to_manual_review()
        {
            // The stored guest name differs from the command's, so the fingerprint check fails
            // after the create.
            pos.GuestNameOverride = "Другой гость";
            var record = await ClaimAndRun(Commands.Create());

            Assert.Equal(DeliveryJournalState.ManualReview, record.State);
            Assert.EndsWith("reconciliation_required:FINGERPRINT_MISMATCH,manual_review:FINGERPRINT_MISMATCH", backend.Trail());
        }

        [Fact]
        public async Task Checkout_rejections_retry_or_end_final()
        {
            // An unknown payment type is retried, leaving the record Prepared with the reason in
            // Detail. A total mismatch ends as RejectedFinal.
            pos.RejectWith = "POS_PAYMENT_TYPE_UNKNOWN";
            var retried = await ClaimAndRun(Commands.Create());
            Assert.Equal(DeliveryJournalState.Prepared, retried.State);
            Assert.Equal("checkout retry: POS_PAYMENT_TYPE_UNKNOWN", retried.Detail);

            pos.RejectWith = "POS_TOTAL_MISMATCH";
            var rejected = await ClaimAndRun(Commands.Create());
            Assert.Equal(DeliveryJournalState.RejectedFinal, rejected.State);
            Assert.True(rejected.StateReported);
            Assert.EndsWith("rejected_final:POS_TOTAL_MISMATCH", backend.Trail());
            // Both commands share one FakePos, so this shows that neither rejection reached
            // submit.
            Assert.Equal(0, pos.Submits);
        }

        [Fact]
        public async Task Terminal_conflict_closes_the_record_for_manual_review()
        {
            var command = Commands.Create();
            // The backend refuses any report of ReconciliationRequired with a conflict.
            backend.ConflictOn = DeliveryJournalState.ReconciliationRequired;
            var pending = new DeliveryJournalRecord(command, DeliveryJournalState.ReconciliationRequired,
                DeliveryFingerprint.FromCommand(command), null, "Submit outcome is uncertain: TimeoutException", clock.UtcNow);

            await Processor().ResumeAsync(pending, CancellationToken.None);

            var record = journal.TryLoad(command.OrderId);
            Assert.Equal(DeliveryJournalState.ManualReview, record.State);
            Assert.True(record.StateReported);
            // After the conflict the record is closed as ManualReview, marked reported, and its
            // Detail begins with the terminal marker.
            Assert.StartsWith(DeliveryProcessor.BackendTerminalMarker, record.Detail);

            // A restart after create_sending whose report is refused the same way is not reconciled over the closed record.
            var sent = Commands.Create();
            // The snapshot matches, so verification would succeed if it ran; ConflictOn is still
            // set from above.
            pos.Orders[sent.OrderId] = FakePos.Snapshot(sent, DeliveryFingerprint.FromCommand(sent));
            await Processor().ResumeAsync(new DeliveryJournalRecord(sent, DeliveryJournalState.CreateSending,
                DeliveryFingerprint.FromCommand(sent), null, null, clock.UtcNow), CancellationToken.None);
            Assert.StartsWith(DeliveryProcessor.BackendTerminalMarker, journal.TryLoad(sent.OrderId).Detail);
        }

        [Fact]
        public async Task Different_payload_for_a_known_order_goes_to_manual_review()
        {
            var first = Commands.Create();
            await ClaimAndRun(first);
            // Same order id, but the other ids are new random values, so the payload's fingerprint
            // differs from the journaled one.
            var second = Commands.Create(orderId: first.OrderId);
            backend.Claims.Enqueue(second);

            await Processor().PollOnceAsync(CancellationToken.None);

            // The known record is moved to manual review instead of a second order being created.
            Assert.Equal(DeliveryJournalState.ManualReview, journal.TryLoad(first.OrderId).State);
        }
    }
}
