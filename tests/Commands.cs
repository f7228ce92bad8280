using System;
using System.Collections.Generic;
using IxveZa.Core;

namespace Backend.Tests
{
    /// <summary>Builds valid delivery claim commands for the tests.</summary>
    internal static class Commands
    {
        public static readonly Guid ProductId = new Guid("11111111-0000-0000-0000-000000000001");
        public static readonly Guid ModifierId = new Guid("11111111-0000-0000-0000-000000000002");

        public static DeliveryClaimCommand Create(
            Guid? orderId = null,
            DeliveryPayment payment = null,
            IEnumerable<DeliveryPaymentEntry> payments = null,
            IEnumerable<DeliveryDiscount> discounts = null,
            IEnumerable<DeliveryGiftLine> giftLines = null,
            DeliveryFeeLine fee = null,
            decimal? price = 100m,
            DateTime? creationTime = null,
            Guid? streetId = null,
            string street = "Ленина",
            DeliveryClient client = null)
        {
            var created = creationTime ?? DateTime.UtcNow;
            return new DeliveryClaimCommand(
                Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "ext-1",
                orderId ?? Guid.NewGuid(), Guid.NewGuid(), 17, created, created.AddHours(1), 60,
                "+79001234567",
                new DeliveryAddress("line1", null, null, streetId, street, "1", null, "5", null, null, null, null, null, null),
                Guid.NewGuid(), Guid.NewGuid(),
                client ?? new DeliveryClient(Guid.NewGuid(), "Иван", "+79001234567", null, null),
                new DeliveryGuest(Guid.NewGuid(), "Иван"),
                new[]
                {
                    new DeliveryProduct(Guid.NewGuid(), ProductId, 2m, null, 0, price,
                        new[] { new DeliveryModifier(Guid.NewGuid(), ModifierId, null, 1, null, price.HasValue ? 10m : (decimal?)null) })
                },
                "A-17", "site", new[] { new ExternalDataItem("site.order", "17") },
                Guid.NewGuid(), "website", "claim-token", DateTime.UtcNow.AddMinutes(1),
                payment, payments, discounts, giftLines, fee, "позвонить");
        }
    }
}
