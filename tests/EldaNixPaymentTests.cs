/*
 * Tests the bonus payment system: registration at start, settlement of the pending-transaction
 * journal, capping, the hold–confirm–refund cycle against the engine, refusals, and retries after
 * a failed cancel. A bonus payment is made by queuing the guest identifier the dialog will ask for
 * and adding a TelmedexCard payment. PendingTransactionStore is read back directly to see which
 * engine actions the plug-in still has recorded. Some tests stop and restart the engine through
 * the harness to make engine calls fail.
 */
using System;
using System.IO;
using System.Linq;
using EldaNix;
using FrontHost;
using LoyaltyEngine;
using Resto.Front.Api.Exceptions;
using Xunit;
using Plugin = global::EldaNix.EldaNix;

namespace Backend.Tests
{
    [Collection("FrontHost")]
    public sealed class EldaNixPaymentTests : IDisposable
    {
        private readonly EldaNixHarness h = new EldaNixHarness();

        public void Dispose() { h.Dispose(); }

        /// <summary>
        /// Queues the dialog answer first, because the payment asks for the guest while being
        /// added; a null answer cancels the dialog.
        /// </summary>
        private PaymentItem PayWithBonus(Order order, string guest)
        {
            h.View.Answers.Enqueue(guest);
            return h.Host.AddPayment(order, h.PaymentType("TelmedexCard"), null);
        }

        [Fact]
        public void J7_start_registers_the_payment_system_and_settles_the_pending_journal()
        {
            // The balance is lowered by the held 1000 to match an existing hold, so cancelling it
            // brings the balance back to 50000.
            h.Engine.Data.Guests[0].Balance -= 1000;
            h.Engine.Operations.Add(new Operation { Id = "held-1", Kind = "hold", SourceRefId = "ref-1", State = "held", GuestId = "guest-1", Sum = 1000 });
            Directory.CreateDirectory(h.EldaNixDirectory);
            File.WriteAllText(Path.Combine(h.EldaNixDirectory, "telmedex-loyalty-pending.json"),
                "[{\"OrderId\":\"" + Guid.NewGuid() + "\",\"TransactionId\":\"held-1\",\"SourceRefId\":\"ref-1\",\"HeldSum\":1000,\"DesiredAction\":\"cancel\"}]");

            using (new Plugin())
            {
                Assert.True(h.Log.Has("EldaNix: started, mode=shadow"));
                Assert.Equal("telmedex-loyal", h.Host.Processors.Single().PaymentSystemKey);
                Assert.Equal("cancelled", h.Engine.Operations.Single().State);
                Assert.Equal(50000, h.Balance("guest-1"));
                Assert.Empty(new PendingTransactionStore().Snapshot());
            }
            // Disposing the plug-in unregisters its payment processor.
            Assert.Empty(h.Host.Processors);
        }

        [Fact]
        public void J8_bonus_payment_is_capped_held_confirmed_at_close_and_refunded_on_return()
        {
            using (new Plugin())
            {
                var order = h.Order("Пицца", "Пицца", "Кола");
                var bonus = PayWithBonus(order, "+7 900 123-45-67");
                // The bonus is capped at 330; the hold takes 33000 in engine units, and closing
                // confirms it and accrues 3850, as the balance check below adds up.
                Assert.Equal(330m, bonus.Sum);
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                h.Host.CloseOrder(order);

                Assert.Equal("confirmed", h.Engine.Operations.Single(o => o.Kind == "hold").State);
                Assert.Equal(50000 - 33000 + 3850, h.Balance("guest-1"));
                Assert.Empty(new PendingTransactionStore().Snapshot());

                // The storno refunds the hold, but the accrual from the close stays: 50000 + 3850.
                h.Host.Storno(order);
                Assert.Equal("refunded", h.Engine.Operations.Single(o => o.Kind == "hold").State);
                Assert.Equal(50000 + 3850, h.Balance("guest-1"));
            }
        }

        [Fact]
        public void Cap_counts_other_payments_and_a_card_guest_is_accepted()
        {
            using (new Plugin())
            {
                var order = h.Order("Пицца", "Пицца");
                h.Host.AddPayment(order, h.PaymentType("Наличные"), 900m);
                // After 900 in cash only 100 is left to cap the bonus, and a number with the
                // configured 7788 card prefix is accepted as the guest.
                Assert.Equal(100m, PayWithBonus(order, "7788123456").Sum);

                var split = h.Order("Пицца", "Пицца");
                Assert.Equal(300m, PayWithBonus(split, "+79001234567").Sum);
                // A second bonus payment on the same order fails.
                Assert.Throws<PaymentActionFailedException>(() => PayWithBonus(split, "+79001234567"));
            }
        }

        [Fact]
        public void Payment_is_refused_without_guest_bonuses_or_when_the_guest_changed()
        {
            using (new Plugin())
            {
                var order = h.Order("Пицца");
                // Cancelling the dialog or typing an unparseable identifier cancels the payment; a
                // phone that cannot pay makes it fail instead.
                Assert.Throws<PaymentActionCancelledException>(() => PayWithBonus(order, null));
                Assert.Throws<PaymentActionCancelledException>(() => PayWithBonus(order, "not a phone"));
                Assert.Throws<PaymentActionFailedException>(() => PayWithBonus(order, "+79007654321"));
                // None of the refused attempts leaves a payment on the order.
                Assert.Empty(order.PaymentList);

                var bonus = PayWithBonus(order, "+79001234567");
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                ((PaymentRollbackData)bonus.GetRollbackData()).GuestFingerprint = "other";
                // The rollback data's guest fingerprint was changed above, so closing fails and
                // nothing reaches the engine.
                Assert.Throws<PaymentActionFailedException>(() => h.Host.CloseOrder(order));
                Assert.Empty(h.Engine.Operations);
            }
        }

        [Fact]
        public void Failed_cancel_keeps_the_hold_for_a_retry_at_start()
        {
            h.Engine.Operations.Add(new Operation { Id = "held-1", Kind = "hold", SourceRefId = "ref-1", State = "held", GuestId = "guest-1", Sum = 1000 });
            using (var plugin = new Plugin())
            {
                h.Engine.Dispose();
                // With the engine down the cancel fails, and the store keeps the hold with
                // DesiredAction cancel.
                Assert.False(plugin.CancelHoldNow(new PaymentRollbackData { OrderId = Guid.NewGuid(), TransactionId = "held-1", SourceRefId = "ref-1", HeldSum = 1000 }));
                Assert.Equal("cancel", new PendingTransactionStore().Snapshot().Single().DesiredAction);
            }
            h.StartEngine();
            using (new Plugin())
                Assert.Equal("cancelled", h.Engine.Operations.Single().State);
            Assert.Empty(new PendingTransactionStore().Snapshot());
        }

        [Fact]
        public void A_hold_whose_cancel_failed_is_cancelled_not_confirmed_when_its_order_closes()
        {
            h.Engine.Operations.Add(new Operation { Id = "held-1", Kind = "hold", SourceRefId = "ref-1", State = "held", GuestId = "guest-1", Sum = 1000 });
            using (var plugin = new Plugin())
            {
                var order = h.Order("Кола");
                h.Engine.Dispose();
                Assert.False(plugin.CancelHoldNow(new PaymentRollbackData { OrderId = order.Id, TransactionId = "held-1", SourceRefId = "ref-1", HeldSum = 1000 }));
                h.StartEngine();
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                // Closing the order must not confirm a hold whose cancel is still pending; the
                // hold ends up cancelled.
                h.Host.CloseOrder(order);
                Assert.Equal("cancelled", h.Engine.Operations.Single().State);
            }
        }
    }
}
