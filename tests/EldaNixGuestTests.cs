/*
 * Tests how the plug-in binds a loyalty guest to an order: by QR scan, card input, assigned
 * customer or typed answer in the bonus payment dialog. The binding is checked through the GuestId
 * the loyalty engine records on the order's accrual or hold. The constructor config turns on the
 * automatic guest from the customer and sets a "TMX:" QR prefix with the guest persisted in the
 * order. Two tests drive the plug-in through the host, and two call OrderLoyaltyState and
 * ShadowAutoGuestSelector directly.
 */
using System;
using System.Linq;
using EldaNix;
using EldaNix.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using Plugin = global::EldaNix.EldaNix;

namespace Backend.Tests
{
    [Collection("FrontHost")]
    public sealed class EldaNixGuestTests : IDisposable
    {
        private readonly EldaNixHarness h;

        public EldaNixGuestTests()
        {
            h = new EldaNixHarness(new JObject
            {
                ["shadowAutoGuestFromCustomerId"] = true,
                ["guestQr"] = new JObject { ["prefix"] = "TMX:", ["persistInOrder"] = true }
            });
        }

        public void Dispose() { h.Dispose(); }

        /// <summary>
        /// Pays with "Наличные", closes the order and returns the guest of the one accrual whose
        /// SourceRefId is the order id in "D" format; Single throws if the order accrued nothing.
        /// </summary>
        private string AccruedGuest(FrontHost.Order order)
        {
            h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
            h.Host.CloseOrder(order);
            return h.Engine.Operations.Single(o => o.Kind == "accrual" && o.SourceRefId == order.Id.ToString("D")).GuestId;
        }

        [Fact]
        public void J9_each_way_in_binds_the_guest_the_engine_sees()
        {
            FrontHost.Order scanned, slid, customer, typed;
            using (new Plugin())
            {
                scanned = h.Order("Кола");
                Assert.True(h.Host.Input(scanned, "scan", "TMX:+79007654321"));
                // Waits for the asynchronous guest resolve before disposing, so the binding is in
                // the order when the next instance starts.
                Harness.Until(() => h.Log.Has("guest resolve for scan 1 of order " + scanned.Id + ": found"));
            }
            using (new Plugin())
            {
                // A new plug-in instance recovers the scanned guest from the order itself, which
                // is what persistInOrder enables.
                Assert.True(h.Log.Has("guest restored for order " + scanned.Id));
                slid = h.Order("Кола");
                Assert.True(h.Host.Input(slid, "card", "89001234567"));
                customer = h.Order("Кола");
                h.Host.SetCustomer(customer, h.Host.Data.Clients.Single());
                typed = h.Order("Кола");
                // Queued as the answer to the dialog that the TelmedexCard payment on the next
                // line opens.
                h.View.Answers.Enqueue("TMX:89001234567");
                h.Host.AddPayment(typed, h.PaymentType("TelmedexCard"), null);

                // The scanned phone resolves to guest-2; the other three ways in resolve to
                // guest-1.
                Assert.Equal("guest-2", AccruedGuest(scanned));
                Assert.Equal("guest-1", AccruedGuest(slid));
                Assert.Equal("guest-1", AccruedGuest(customer));
                Assert.Equal("guest-1", AccruedGuest(typed));
                // The typed answer drives the bonus hold, so the hold carries guest-1 too.
                Assert.Equal("guest-1", h.Engine.Operations.Single(o => o.Kind == "hold").GuestId);
            }
        }

        [Fact]
        public void Qr_payloads_are_consumed_as_configured_and_other_input_is_left_to_iiko()
        {
            using (new Plugin())
            {
                var order = h.Order("Кола");
                // Under this config none of these four inputs is consumed, and none binds a guest,
                // as the empty operation list after close shows.
                Assert.False(h.Host.Input(order, "scan", "4600000000000"));
                Assert.False(h.Host.Input(order, "scan", "TMX:not-a-phone"));
                Assert.False(h.Host.Input(order, "card", "7788123456"));
                Assert.False(h.Host.Input(order, "card", "88001234567"));
                h.Host.AddPayment(order, h.PaymentType("Наличные"), null);
                h.Host.CloseOrder(order);
                Assert.Empty(h.Engine.Operations);
            }
            // With consume set to never, the scan is passed back to the host but still binds the
            // guest.
            h.WriteConfig(new JObject { ["guestQr"] = new JObject { ["prefix"] = "TMX:", ["consume"] = "never" } });
            using (new Plugin())
            {
                var order = h.Order("Кола");
                Assert.False(h.Host.Input(order, "scan", "TMX:+79001234567"));
                Assert.Equal("guest-1", AccruedGuest(order));
            }
            h.WriteConfig(new JObject { ["guestQr"] = new JObject { ["prefix"] = "TMX:", ["consume"] = "always" } });
            // With consume set to always, even a payload that is not a phone is consumed.
            using (new Plugin())
                Assert.True(h.Host.Input(h.Order("Кола"), "scan", "TMX:not-a-phone"));
        }

        [Fact]
        public void Scan_state_keeps_replacement_and_only_the_latest_scan_takes_a_resolution()
        {
            var state = new OrderLoyaltyState();
            // BindScannedGuest returns a scan number that grows with each scan, starting at 1.
            Assert.Equal(1, state.BindScannedGuest(new GuestIdentifier { Phone = "+79001234567" }, GuestQrEvents.Barcode, "phone", 16, true, DateTime.UtcNow));
            Assert.Equal(2, state.BindScannedGuest(new GuestIdentifier { Phone = "+79007654321" }, GuestQrEvents.Card, "phone", 16, true, DateTime.UtcNow));
            Assert.True(state.Qr.Replaced && state.Qr.LastReplaced);
            // A resolution for an older scan is refused once a newer scan exists; only the latest
            // scan's number is accepted.
            Assert.False(state.TrySetResolution(1, GuestResolutions.Found, true, "guest-1"));
            Assert.True(state.TrySetResolution(2, GuestResolutions.Found, false, "guest-2"));
            // Rescanning the bound phone keeps Replaced but clears LastReplaced, and the stored
            // resolution is dropped.
            state.BindScannedGuest(new GuestIdentifier { Phone = "+79007654321" }, GuestQrEvents.Barcode, "phone", 16, true, DateTime.UtcNow);
            Assert.True(state.Qr.Replaced);
            Assert.False(state.Qr.LastReplaced);
            Assert.False(state.Qr.ToLogInfo(null).Replaced);
            Assert.Null(state.GuestResolution);
            state.ReplaceGuest(new GuestIdentifier { Phone = "+79001234567" }, null, GuestSources.CardTrack);
            // Scan 3 was the latest, but after ReplaceGuest switches the guest to a card track its
            // resolution is refused.
            Assert.False(state.TrySetResolution(3, GuestResolutions.Found, true, "guest-1"));
        }

        [Fact]
        public void Auto_guest_needs_shadow_mode_no_guest_one_customer_and_one_mobile()
        {
            Guid id = Guid.NewGuid();
            Guid selected;
            string phone;
            // The local function writes the selected customer and phone into the outer variables
            // through out.
            bool Select(bool shadow, bool existing, Guid[] customers, params string[] phones)
                => ShadowAutoGuestSelector.TrySelectPhone(shadow, true, existing, () => customers, _ => phones, out selected, out phone);

            // Two numbers that read as the same mobile, plus a non-phone entry, count as one
            // mobile, returned in +7 form.
            Assert.True(Select(true, false, new[] { id }, "8 (900) 123-45-67", "+79001234567", "office"));
            Assert.Equal("+79001234567", phone);
            Assert.Equal(id, selected);
            // Each case breaks one condition: shadow off, a guest already bound, two customers,
            // two different mobiles, and a number the selector does not accept.
            Assert.False(Select(false, false, new[] { id }, "+79001234567"));
            Assert.False(Select(true, true, new[] { id }, "+79001234567"));
            Assert.False(Select(true, false, new[] { id, Guid.NewGuid() }, "+79001234567"));
            Assert.False(Select(true, false, new[] { id }, "+79001234567", "+79007654321"));
            Assert.False(Select(true, false, new[] { id }, "+74951234567"));
        }
    }
}
