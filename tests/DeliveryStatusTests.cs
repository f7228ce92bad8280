/*
 * Tests DeliveryStatusPolling.Decide, which chooses what to do with a verified record given the
 * latest status read from the POS. It also tests DeliveryStatusPoller, which reads that status for
 * each journaled record, reports changes to the backend and stores the last reported status and a
 * sequence number.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxveZa.Core;
using Xunit;

namespace Backend.Tests
{
    public class DeliveryStatusTests
    {
        /// <summary>
        /// This builds a CreatedVerified record. reported sets whether its state reached the
        /// backend, and last marks a status as already reported with sequence 1.
        /// </summary>
        private static DeliveryJournalRecord Verified(DateTime created, bool reported = true, string last = null)
        {
            var command = Commands.Create(creationTime: created);
            // Both fingerprint fields are "h", so the record counts as matched.
            var record = new DeliveryJournalRecord(command, DeliveryJournalState.CreatedVerified, "h", "h", null, created, reported);
            return last == null ? record : record.WithReportedDeliveryStatus(last, created, created, 1);
        }

        [Fact]
        public void Decide_skips_stops_and_reports()
        {
            var now = DateTime.UtcNow;
            // A record whose state was never reported is skipped.
            Assert.Equal(DeliveryStatusPollDecision.Skip, DeliveryStatusPolling.Decide(Verified(now, reported: false), PluginDeliveryStatus.New, now));
            // A creation time 49 hours back is already past the tracking age.
            Assert.Equal(DeliveryStatusPollDecision.StopTrackingTooOld, DeliveryStatusPolling.Decide(Verified(now.AddHours(-49)), PluginDeliveryStatus.New, now));
            // Moving from Delivered to Closed ends tracking as terminal.
            Assert.Equal(DeliveryStatusPollDecision.StopTrackingTerminal, DeliveryStatusPolling.Decide(Verified(now, last: "Delivered"), PluginDeliveryStatus.Closed, now));
            Assert.Equal(DeliveryStatusPollDecision.NoChange, DeliveryStatusPolling.Decide(Verified(now, last: "OnWay"), PluginDeliveryStatus.OnWay, now));
            Assert.Equal(DeliveryStatusPollDecision.Report, DeliveryStatusPolling.Decide(Verified(now, last: "New"), PluginDeliveryStatus.OnWay, now));
            // Once Cancelled has been reported, no further status read is needed.
            Assert.False(DeliveryStatusPolling.RequiresSdkRead(Verified(now, last: "Cancelled"), now));
        }

        /// <summary>
        /// The reader returns the same status for any order id.
        /// </summary>
        private sealed class Reader : IDeliveryStatusReader
        {
            public PluginDeliveryStatus? Status;
            public PluginDeliveryStatus? TryReadStatus(Guid iikoOrderId) { return Status; }
        }

        [Fact]
        public async Task Poller_reports_each_change_once_and_stops_after_a_terminal_status()
        {
            var clock = new FakeClock();
            var journal = new MemoryJournal();
            var backend = new FakeBackend();
            var reader = new Reader { Status = PluginDeliveryStatus.OnWay };
            var record = Verified(clock.UtcNow);
            journal.Save(record);
            var poller = new DeliveryStatusPoller(journal, reader, backend, clock, null);

            // Three polls, the last one 31 seconds later, still give a single report, because the
            // status stays OnWay.
            await poller.PollOnceAsync(CancellationToken.None);
            await poller.PollOnceAsync(CancellationToken.None);
            clock.UtcNow = clock.UtcNow.AddSeconds(31);
            await poller.PollOnceAsync(CancellationToken.None);
            Assert.Single(backend.Statuses);
            Assert.Equal(record.Command.BackendOrderId, backend.Statuses[0].BackendOrderId);
            Assert.Equal("OnWay", journal.TryLoad(record.Command.OrderId).LastReportedDeliveryStatus);

            // The change to Delivered is reported as the second status, and tracking then stops,
            // so the poll after it adds nothing.
            reader.Status = PluginDeliveryStatus.Delivered;
            clock.UtcNow = clock.UtcNow.AddSeconds(31);
            await poller.PollOnceAsync(CancellationToken.None);
            clock.UtcNow = clock.UtcNow.AddSeconds(31);
            await poller.PollOnceAsync(CancellationToken.None);
            Assert.Equal(2, backend.Statuses.Count);
            Assert.Equal(2, journal.TryLoad(record.Command.OrderId).DeliveryStatusSequence);
            Assert.True(journal.TryLoad(record.Command.OrderId).DeliveryStatusTrackingStopped);
        }
    }
}
