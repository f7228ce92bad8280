/*
 * Integration tests that run the EldaNix plug-in inside FrontHost against a loyalty engine,
 * through the harness h. They cover the coupon hold lifecycle (held, redeemed at close, reversed
 * on return, released on delete or replacement), accrual for closed orders with a guest, pending
 * accruals settled after a restart or an engine outage, shadow-log lines and live versus shadow
 * mode. A plug-in created in a using block is disposed at the end of it, and several tests check
 * state left after that disposal.
 */
using System;
using System.IO;
using System.Linq;
using EldaNix;
using EldaNix.Models;
using FrontHost;
using LoyaltyEngine;
using Newtonsoft.Json.Linq;
using Xunit;
using Plugin = global::EldaNix.EldaNix;

namespace Backend.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which these need because they share
    /// the host.
    /// </summary>
    [Collection("FrontHost")]
    public sealed class EldaNixClosedOrderTests : IDisposable
    {
        /// <summary>
        /// Live mode turns on applying the engine's discount; tests write it with WriteConfig
        /// before creating the plug-in.
        /// </summary>
        private static readonly JObject Live = new JObject { ["mode"] = "live", ["discountTypeId"] = "70000000-0000-0000-0000-000000000002" };
        private readonly EldaNixHarness h;

        /// <summary>
        /// Each test gets its own harness, which Dispose tears down.
        /// </summary>
        public EldaNixClosedOrderTests() { h = new EldaNixHarness(); }
        public void Dispose() { h.Dispose(); }

        /// <summary>
        /// The answer must be queued before the button is pressed, because the view reads its
        /// answers from this queue while the click runs.
        /// </summary>
        private void Coupon(Order order, string code)
        {
            h.View.Answers.Enqueue(code);
            h.Host.PressButton(order, "Купон");
        }

        /// <summary>
        /// The phone answer is queued for the prompt raised by the TelmedexCard payment, which
        /// identifies the guest. Cash is then added and the order closed.
        /// </summary>
        private Order ClosedWithGuest(params string[] products)
        {
            var order = h.Order(products);
            h.View.Answers.Enqueue("+79001234567");
            h.Host.AddPayment(order, h.PaymentType("TelmedexCard"), null);
            h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
            h.Host.CloseOrder(order);
            return order;
        }

        /// <summary>
        /// Single throws unless exactly one engine operation has this kind.
        /// </summary>
        private Operation Op(string kind) { return h.Engine.Operations.Single(o => o.Kind == kind); }

        [Fact]
        public void J10_coupon_is_held_redeemed_at_close_and_reversed_on_return()
        {
            h.WriteConfig(Live);
            using (new Plugin())
            {
                var order = h.Order("Пицца");
                // The coupon is only held while the order is open, and the close redeems it.
                Coupon(order, "SALE100");
                Assert.Equal("held", Op("coupon").State);
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                h.Host.CloseOrder(order);
                Assert.Equal("redeemed", Op("coupon").State);
                Assert.Equal("redeemed", new PendingCouponStore().Snapshot().Single().State);

                // The return reverses the operation, frees the coupon in the engine and clears the
                // pending entry.
                h.Host.Storno(order);
                Assert.Equal("reversed", Op("coupon").State);
                Assert.Equal("free", h.Engine.Data.Coupons.Single(c => c.Code == "SALE100").State);
                Assert.Empty(new PendingCouponStore().Snapshot());
            }
        }

        [Fact]
        public void Coupon_is_rejected_when_unknown_and_released_when_the_order_is_deleted()
        {
            h.WriteConfig(Live);
            using (new Plugin())
            {
                // A coupon on an order with no products creates no engine operation.
                Coupon(h.Order(), "WELCOME");
                Assert.Empty(h.Engine.Operations);
                var order = h.Order("Кола");
                // An unknown code creates no operation and adds no discount.
                Coupon(order, "NOPE");
                Assert.Empty(h.Engine.Operations);
                Assert.Empty(order.DiscountList);
                Coupon(order, "WELCOME");
                // Deleting the order releases the held coupon and drops its pending entry.
                h.Host.DeleteOrder(order, h.Host.Cashier);
                Assert.Equal("released", Op("coupon").State);
                Assert.Empty(new PendingCouponStore().Snapshot());
            }
        }

        [Fact]
        public void A_second_coupon_code_releases_the_first_hold_and_a_refused_one_keeps_the_held_coupon()
        {
            h.WriteConfig(Live);
            using (new Plugin())
            {
                var order = h.Order("Пицца", "Пицца");
                Coupon(order, "WELCOME");
                // The second code releases the WELCOME hold. The refused NOSUCH code afterwards
                // leaves the SALE100 hold in place.
                Coupon(order, "SALE100");
                Assert.Equal("released", h.Engine.Operations.Single(o => o.Code == "WELCOME").State);
                Coupon(order, "NOSUCH");
                h.View.Answers.Enqueue("+79001234567");
                h.Host.AddPayment(order, h.PaymentType("TelmedexCard"), null);
                Assert.Equal(130m, order.DiscountList.Single().Sum);
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                h.Host.CloseOrder(order);
                Assert.Equal("redeemed", h.Engine.Operations.Single(o => o.Code == "SALE100").State);
                Assert.Equal("free", h.Engine.Data.Coupons.Single(c => c.Code == "WELCOME").State);
            }
        }

        [Fact]
        public void A_first_coupon_hold_the_engine_does_not_release_stays_and_the_second_hold_is_given_back()
        {
            h.WriteConfig(Live);
            using (new Plugin())
            {
                var order = h.Order("Пицца", "Пицца");
                Coupon(order, "WELCOME");
                // The engine now fails (HTTP 500) on any move of the WELCOME hold.
                h.Engine.Data.Coupons.RemoveAll(c => c.Code == "WELCOME");
                // The first hold cannot be released, so SALE100 is taken and released again rather
                // than kept. WELCOME stays pending with no desired action.
                Coupon(order, "SALE100");
                Assert.Equal("released", h.Engine.Operations.Single(o => o.Code == "SALE100").State);
                var entry = new PendingCouponStore().Snapshot().Single();
                Assert.Equal("WELCOME", entry.Code);
                Assert.Null(entry.DesiredAction);
            }
        }

        [Fact]
        public void J11_closed_order_with_a_guest_is_accrued()
        {
            using (new Plugin()) ClosedWithGuest("Пицца", "Пицца");
            // 1000.00 less 300.00 paid with bonuses, 5 %
            Assert.Equal(3500, Op("accrual").Sum);
            // The guest's balance is the starting 50000, less 30000 spent, plus the 3500 accrued.
            Assert.Equal(50000 - 30000 + 3500, h.Balance("guest-1"));
            Assert.Empty(new PendingAccrualStore().Snapshot());
        }

        [Fact]
        public void Uncertain_accrual_is_settled_by_the_status_of_the_same_request()
        {
            Guid orderId;
            using (var plugin = new Plugin())
            {
                var order = h.Order("Пицца");
                h.View.Answers.Enqueue("+79001234567");
                h.Host.AddPayment(order, h.PaymentType("TelmedexCard"), null);
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                h.Host.CloseOrder(order);
                orderId = order.Id;
                // The engine's accrual is removed and the same request is sent again directly with
                // the same SourceRefId. This leaves a pending entry whose outcome the plug-in
                // never saw.
                h.Engine.Operations.RemoveAll(o => o.Kind == "accrual");
                var entry = new PendingAccrual { OrderId = orderId, Guest = new GuestIdentifier { Phone = "+79001234567" }, Order = global::EldaNix.EldaNix.Snapshot(order), Ready = true };
                new PendingAccrualStore().Put(entry);
                plugin.Engine.Accrue(new AccrueRequest { OrganizationId = EldaNixHarness.Organization.ToString(), SourceRefId = orderId.ToString("D"), Guest = entry.Guest, Order = entry.Order }).Wait();
            }
            // Starting a plug-in settles the pending entry, ending with exactly one accrual and an
            // empty store.
            using (new Plugin()) { }
            Assert.Single(h.Engine.Operations, o => o.Kind == "accrual");
            Assert.Empty(new PendingAccrualStore().Snapshot());

            // With the engine stopped, the TelmedexCard payment throws but the cash-paid order
            // still closes. Its accrual stays pending until a plug-in starts with the engine back.
            h.Engine.Dispose();
            using (new Plugin()) ClosedWithGuestOffline();
            Assert.Single(new PendingAccrualStore().Snapshot());
            h.StartEngine();
            using (new Plugin()) { }
            Assert.Equal(2, h.Engine.Operations.Count(o => o.Kind == "accrual"));
            Assert.Empty(new PendingAccrualStore().Snapshot());
        }

        private void ClosedWithGuestOffline()
        {
            var order = h.Order("Кола");
            h.View.Answers.Enqueue("+79001234567");
            Assert.ThrowsAny<Exception>(() => h.Host.AddPayment(order, h.PaymentType("TelmedexCard"), null));
            h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
            h.Host.CloseOrder(order);
        }

        [Fact]
        public void J12_shadow_line_per_closed_order_compares_our_discount_with_iikos()
        {
            var logDirectory = Path.Combine(h.EldaNixDirectory, "shadow-log");
            Directory.CreateDirectory(logDirectory);
            // The stale log file placed beforehand is gone once the plug-in has started.
            File.WriteAllText(Path.Combine(logDirectory, "telmedex-loyalty-shadow-20000101.jsonl"), "{}");
            using (new Plugin())
            {
                Assert.Empty(Directory.GetFiles(logDirectory));
                var order = h.Order("Пицца");
                // A manual 10.00 discount is applied by iiko only, so our sum is 0 against iiko's
                // 1000 kopecks.
                h.Host.SetOrderDiscount(order, h.Host.Data.DiscountTypes[0], 10m, h.Host.Cashier);
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                h.Host.CloseOrder(order);
                var withCoupon = h.Order("Кола");
                Coupon(withCoupon, "SALE100");
                // No config was written in this test, and the coupon leaves the order's discounts
                // untouched.
                Assert.Empty(withCoupon.DiscountList);
                h.View.Answers.Enqueue("+79001234567");
                h.Host.AddPayment(withCoupon, h.PaymentType("TelmedexCard"), null);
                h.Host.AddPayment(withCoupon, h.PaymentType("Наличные"), null);
                h.Host.CloseOrder(withCoupon);
            }
            var path = Directory.GetFiles(logDirectory).Single();
            // The file's first byte is the opening brace, so nothing comes before the first JSON
            // line.
            Assert.Equal((byte)'{', File.ReadAllBytes(path)[0]);
            var lines = File.ReadAllLines(path).Select(JObject.Parse).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.True((bool)lines[0]["our"]["calculatedAtClose"]);
            Assert.Equal(1000, (long)lines[0]["iikoCard"]["appliedDiscountsSum"]);
            Assert.Equal("our=0;iiko=1000", (string)lines[0]["mismatchDetail"]);
            Assert.False((bool)lines[0]["discountSumMatch"]);
            Assert.Equal("button_phone", (string)lines[1]["guestSource"]);
            Assert.False((bool)lines[1]["our"]["calculatedAtClose"]);
            Assert.Equal(10300, (long)lines[1]["our"]["discountSum"]);
            Assert.Equal(10300, (long)lines[1]["discountSumDiffKopecks"]);
            Assert.Equal(3000, (long)lines[1]["iikoCard"]["paymentDiscountsSum"]);
        }

        [Fact]
        public void J13_live_mode_applies_the_engine_discount_and_shadow_never_changes_the_order()
        {
            h.WriteConfig(Live);
            using (new Plugin())
            {
                var order = h.Order("Пицца", "Пицца");
                Coupon(order, "WELCOME");
                // In live mode the WELCOME coupon alone gives 50, and identifying the guest raises
                // the discount to 80.
                Assert.Equal("Лояльность:50", string.Join(",", order.DiscountList.Select(d => d.DiscountType.Name + ":" + d.Sum)));
                h.View.Answers.Enqueue("+79001234567");
                h.Host.AddPayment(order, h.PaymentType("TelmedexCard"), null);
                Assert.Equal(80m, order.DiscountList.Single().Sum);
            }
            h.WriteConfig(new JObject { ["mode"] = "shadow", ["discountTypeId"] = "70000000-0000-0000-0000-000000000002" });
            using (new Plugin())
            {
                var order = h.Order("Пицца");
                Coupon(order, "SALE100");
                h.View.Answers.Enqueue("+79001234567");
                h.Host.AddPayment(order, h.PaymentType("TelmedexCard"), null);
                // In shadow mode neither the coupon nor the guest adds a discount to the order.
                Assert.Empty(order.DiscountList);
            }
        }

        [Fact]
        public void Closed_order_gate_lets_each_order_in_once_within_its_capacity()
        {
            // With capacity 2, c's entry leaves the count at 2. a can then enter again, which
            // shows it was dropped from the gate.
            var gate = new ClosedOrderGate(2);
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
            Assert.True(gate.TryEnter(a));
            Assert.False(gate.TryEnter(a));
            Assert.True(gate.TryEnter(b));
            Assert.True(gate.TryEnter(c));
            Assert.Equal(2, gate.Count);
            Assert.True(gate.TryEnter(a));
        }
    }
}
