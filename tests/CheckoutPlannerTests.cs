/*
 * Tests CheckoutPlanner.Build, which turns a delivery claim command into either a checkout plan or
 * a rejection with a detail code. Build takes a map of known payment codes and sets of known
 * discount, gift and fee ids. The helpers make one fully resolvable command, and each rejection
 * case removes or breaks one piece of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxveZa.Core;
using Xunit;

namespace Backend.Tests
{
    public class CheckoutPlannerTests
    {
        /// <summary>
        /// These are new ids for each test run. Build puts each one into its set only when the
        /// matching flag is true, which is how a test makes that part unknown.
        /// </summary>
        private static readonly Guid Discount = Guid.NewGuid();
        private static readonly Guid Gift = Guid.NewGuid();
        private static readonly Guid Fee = Guid.NewGuid();

        /// <summary>
        /// Setting cardExternal to false clears CARD's second flag. The rejection test shows that
        /// alone is enough to make CARD an unknown payment type.
        /// </summary>
        private static Dictionary<string, CheckoutPaymentCodeResolution> Codes(bool cardExternal = true)
        {
            return new Dictionary<string, CheckoutPaymentCodeResolution>
            {
                { "CASH", new CheckoutPaymentCodeResolution(true, false) },
                { "CARD", new CheckoutPaymentCodeResolution(true, cardExternal) },
            };
        }

        // 2 x 100 + modifier 10 = 210; minus discount 5, plus fee 3 = 208
        private static DeliveryClaimCommand Full(long cardMinor = 10000, decimal? price = 100m, string method = "cash")
        {
            // Amounts here are minor units: cash 10800 plus card 10000 is 208.00, which equals the
            // order total. Discount 500 is 5.00 and fee 300 is 3.00.
            return Commands.Create(
                payment: new DeliveryPayment(method, "CASH", 10800, null, null),
                payments: new[] { new DeliveryPaymentEntry("CASH", 10800), new DeliveryPaymentEntry("CARD", cardMinor) },
                discounts: new[] { new DeliveryDiscount(Discount, 500) },
                giftLines: new[] { new DeliveryGiftLine(Gift, 1) },
                fee: new DeliveryFeeLine(Fee, 300),
                price: price);
        }

        private static CheckoutPlanningResult Build(DeliveryClaimCommand command, Dictionary<string, CheckoutPaymentCodeResolution> codes = null,
            bool discount = true, bool gift = true, bool fee = true)
        {
            return CheckoutPlanner.Build(command, codes ?? Codes(),
                new HashSet<Guid>(discount ? new[] { Discount } : new Guid[0]),
                new HashSet<Guid>(gift ? new[] { Gift } : new Guid[0]),
                new HashSet<Guid>(fee ? new[] { Fee } : new Guid[0]));
        }

        [Fact]
        public void Plan_splits_cash_and_external_payments_with_discount_gift_and_fee()
        {
            var command = Full();
            var plan = Build(command).Plan;

            Assert.True(plan.IsApplicable);
            // The cash entry becomes a Preliminary payment and the card entry an ExternalProcessed
            // one. Each amount is divided by 100 from minor units.
            Assert.Equal(new[] { "CASH:108.00:Preliminary", "CARD:100.00:ExternalProcessed" },
                plan.Payments.Select(x => x.Code + ":" + x.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ":" + x.Application));
            Assert.Equal(5m, plan.Discounts.Single().Sum);
            Assert.Equal(0m, plan.GiftLines.Single().PredefinedPrice);
            // Building the same command twice gives the gift line the same item id, so the id
            // comes from the command and not from chance.
            Assert.Equal(plan.GiftLines.Single().ItemId, Build(command).Plan.GiftLines.Single().ItemId);
            Assert.Equal(3m, plan.DeliveryFee.PredefinedPrice);
        }

        [Fact]
        public void Command_without_payment_is_not_applicable()
        {
            // A command with no payment at all is not rejected; it is marked not applicable.
            Assert.True(Build(Commands.Create()).IsNotApplicable);
        }

        [Fact]
        public void Each_unresolved_part_and_a_wrong_total_reject_with_their_code()
        {
            // CARD is missing from the code map entirely, so the card entry cannot be resolved.
            Assert.Equal("POS_PAYMENT_TYPE_UNKNOWN", Build(Full(), new Dictionary<string, CheckoutPaymentCodeResolution> { { "CASH", new CheckoutPaymentCodeResolution(true, false) } }).Rejection.DetailCode);
            Assert.Equal("POS_PAYMENT_TYPE_UNKNOWN", Build(Full(), Codes(cardExternal: false)).Rejection.DetailCode);
            // The method "online" is rejected with the same payment-type code even though both
            // payment codes resolve.
            Assert.Equal("POS_PAYMENT_TYPE_UNKNOWN", Build(Full(method: "online")).Rejection.DetailCode);
            Assert.Equal("POS_DISCOUNT_TYPE_UNKNOWN", Build(Full(), discount: false).Rejection.DetailCode);
            Assert.Equal("POS_GIFT_PRODUCT_UNKNOWN", Build(Full(), gift: false).Rejection.DetailCode);
            Assert.Equal("POS_DELIVERY_PRODUCT_UNKNOWN", Build(Full(), fee: false).Rejection.DetailCode);
            // One minor unit short: 108.00 + 99.99 = 207.99 against a total of 208.00.
            Assert.Equal("POS_TOTAL_MISMATCH", Build(Full(cardMinor: 9999)).Rejection.DetailCode);
            // With a null price the product and modifier have no prices, so no total can match the
            // payments.
            Assert.Equal("POS_TOTAL_MISMATCH", Build(Full(price: null)).Rejection.DetailCode);
        }
    }
}
