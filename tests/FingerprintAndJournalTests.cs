/*
 * Ties the order fingerprint to what can be read back from the point of sale. It also checks that
 * the file journal stores a full record encrypted and reloads it. The first fact builds snapshots
 * through FakePos from a command. The second saves through one FileOrderJournal and loads through
 * a second instance over the same directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using IxveZa.Core;
using IxveZa.Infrastructure;
using Xunit;

namespace Backend.Tests
{
    public class FingerprintAndJournalTests
    {
        [Fact]
        public void Snapshot_with_the_stored_hash_matches_the_command()
        {
            var command = Commands.Create();
            var hash = DeliveryFingerprint.FromCommand(command);

            // A snapshot that carries the command's own hash gives that hash back. A foreign
            // stored hash is marked with the invalid-command-hash prefix. A snapshot that differs
            // by the extra name value no longer matches, even with the right hash.
            Assert.Equal(hash, DeliveryFingerprint.FromSnapshot(FakePos.Snapshot(command, hash)));
            Assert.StartsWith("invalid-command-hash:", DeliveryFingerprint.FromSnapshot(FakePos.Snapshot(command, "other")));
            Assert.NotEqual(hash, DeliveryFingerprint.FromSnapshot(FakePos.Snapshot(command, hash, "Пётр")));
        }

        [Fact]
        public void Journal_round_trips_a_full_record_encrypted()
        {
            var directory = Path.Combine(Path.GetTempPath(), "ixveza-journal-" + Guid.NewGuid().ToString("N"));
            var journal = new FileOrderJournal(directory, new DpapiCurrentUserProtector());
            var command = Commands.Create(
                payment: new DeliveryPayment("cash", "CASH", 10800, "pay-1", new DeliveryPaymentChange(20000)),
                payments: new[] { new DeliveryPaymentEntry("CASH", 10800), new DeliveryPaymentEntry("CARD", 10000) },
                discounts: new[] { new DeliveryDiscount(Guid.NewGuid(), 500) },
                giftLines: new[] { new DeliveryGiftLine(Guid.NewGuid(), 1) },
                fee: new DeliveryFeeLine(Guid.NewGuid(), 300),
                client: new DeliveryClient(Guid.NewGuid(), "Иван", "+79001234567", "a@b.c", new DateTime(1990, 1, 2)));
            // The record gets a reported delivery status with sequence 3, so the round trip covers
            // those fields too.
            var record = new DeliveryJournalRecord(command, DeliveryJournalState.CreatedVerified, "e", "a", "d", DateTime.UtcNow, true)
                .WithReportedDeliveryStatus("OnWay", DateTime.UtcNow, DateTime.UtcNow, 3);

            journal.Save(record);
            // Saving the same record twice must leave a single journal entry, which the LoadAll
            // check below confirms.
            journal.Save(record);
            var loaded = new FileOrderJournal(directory, new DpapiCurrentUserProtector()).TryLoad(command.OrderId);

            Assert.Equal(DeliveryFingerprint.FromCommand(command), DeliveryFingerprint.FromCommand(loaded.Command));
            Assert.Equal(DeliveryJournalState.CreatedVerified, loaded.State);
            Assert.Equal(3, loaded.DeliveryStatusSequence);
            Assert.Equal("CARD", loaded.Command.Payments[1].Code);
            Assert.Equal(20000, loaded.Command.Payment.Change.FromMinor);
            Assert.Equal(300, loaded.Command.DeliveryFeeLine.PriceMinor);
            Assert.Equal(new DateTime(1990, 1, 2), loaded.Command.Client.Birthday);
            Assert.Single(journal.LoadAll());
            var raw = File.ReadAllBytes(Directory.GetFiles(directory, "*.journal.dpapi").Single());
            // The phone digits must not appear in the raw file bytes, which shows that the stored
            // record is not plain text.
            Assert.DoesNotContain("79001234567", Encoding.UTF8.GetString(raw));
        }
    }
}
