/*
 * Produces one DeliveryClaimCommand per call. Every id not passed in is a new random Guid, so each
 * call is a separate order unless orderId is given. Payments, discounts, gift lines and fee
 * default to null, which gives the command the planner treats as not applicable. Named parameters
 * let a test change a single field.
 */
using System;
using System.Collections.Generic;
using IxveZa.Core;

namespace Backend.Tests
{
    /// <summary>Builds valid delivery claim commands for the tests.</summary>
    internal static class Commands
    {
        // The FrontHost's shipped data: Пицца with the modifier Сыр, order type Доставка, user Оператор.
        public static readonly Guid ProductId = new Guid("50000000-0000-0000-0000-000000000001");
        /// <summary>
        /// The product and modifier ids must exist in the host data for a created order to resolve
        /// its lines.
        /// </summary>
        public static readonly Guid ModifierId = new Guid("50000000-0000-0000-0000-000000000003");

        /// <summary>
        /// With the default prices the order is 2 × 100 + 10 = 210. A null price also nulls the
        /// modifier price, so the whole order is unpriced.
        /// </summary>
        public static DeliveryClaimCommand Create(
            Guid? orderId = null,
            DeliveryPayment payment = null,
            IEnumerable<DeliveryPaymentEntry> payments = null,
            IEnumerable<DeliveryDiscount> discounts = null,
            IEnumerable<DeliveryGiftLine> giftLines = null,
            DeliveryFeeLine fee = null,
            decimal? price = 100m,
            decimal modifierPrice = 10m,
            DateTime? creationTime = null,
            Guid? streetId = null,
            string street = "Ленина",
            DeliveryClient client = null)
        {
            // The one-hour deadline comes from the same creation time. DeliveryStatusTests passes
            // an old creationTime to age a record. The claim-token expiry still uses the real
            // clock.
            var created = creationTime ?? DateTime.UtcNow;
            // Arguments are positional; swapping two of the same type still compiles, so keep this
            // order in step with the constructor.
            return new DeliveryClaimCommand(
                Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "ext-1",
                orderId ?? Guid.NewGuid(), Guid.NewGuid(), 17, created, created.AddHours(1), 60,
                "+79001234567",
                new DeliveryAddress("line1", null, null, streetId, street, "1", null, "5", null, null, null, null, null, null),
                new Guid("30000000-0000-0000-0000-000000000001"), new Guid("20000000-0000-0000-0000-000000000001"),
                client ?? new DeliveryClient(Guid.NewGuid(), "Иван", "+79001234567", null, null),
                new DeliveryGuest(Guid.NewGuid(), "Иван"),
                new[]
                {
                    new DeliveryProduct(Guid.NewGuid(), ProductId, 2m, null, 0, price,
                        new[] { new DeliveryModifier(Guid.NewGuid(), ModifierId, null, 1, null, price.HasValue ? modifierPrice : (decimal?)null) })
                },
                "A-17", "site", new[] { new ExternalDataItem("site.order", "17") },
                Guid.NewGuid(), "website", "claim-token", DateTime.UtcNow.AddMinutes(1),
                payment, payments, discounts, giftLines, fee, "позвонить");
        }
    }
}
