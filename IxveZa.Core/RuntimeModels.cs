/*
 * Immutable value types for a delivery's payments, payment entries, discounts, gift lines and fee
 * lines. Each type checks its arguments in the constructor and exposes them through get-only
 * properties. Amounts are whole long or int values, never fractional. The types do not reference
 * one another, except that DeliveryPayment may carry a DeliveryPaymentChange.
 */
using System;

namespace IxveZa.Core
{
    public sealed class DeliveryPaymentChange
    {
        public DeliveryPaymentChange(long fromMinor)
        {
            // Zero is allowed; only negative values are rejected.
            if (fromMinor < 0)
                throw new ArgumentOutOfRangeException(nameof(fromMinor));

            FromMinor = fromMinor;
        }

        public long FromMinor { get; }
    }

    public sealed class DeliveryPayment
    {
        public DeliveryPayment(
            string method,
            string code,
            long amountMinor,
            string externalPaymentId,
            DeliveryPaymentChange change)
        {
            // Method must be one of three exact lowercase strings, compared ordinally. Null, or
            // text with different casing, is rejected.
            if (method != "online" && method != "cash" && method != "card_on_delivery")
                throw new ArgumentException("Payment method is invalid.", nameof(method));

            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("Payment code is required.", nameof(code));

            if (amountMinor < 0)
                throw new ArgumentOutOfRangeException(nameof(amountMinor));

            // Change is optional, but when present its FromMinor may not be below the amount. An
            // amount of 1500 with change from 2000 or from 1500 passes; change from 1000 throws.
            if (change != null && change.FromMinor < amountMinor)
                throw new ArgumentException("Payment change must be at least the payment amount.", nameof(change));

            Method = method;
            Code = code;
            AmountMinor = amountMinor;
            // ExternalPaymentId is not checked and may be null or empty.
            ExternalPaymentId = externalPaymentId;
            Change = change;
        }

        public string Method { get; }

        public string Code { get; }

        public long AmountMinor { get; }

        public string ExternalPaymentId { get; }

        public DeliveryPaymentChange Change { get; }
    }

    public sealed class DeliveryPaymentEntry
    {
        public DeliveryPaymentEntry(string code, long amountMinor)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("Payment code is required.", nameof(code));

            // Unlike discounts and fee lines, a zero amount is accepted here.
            if (amountMinor < 0)
                throw new ArgumentOutOfRangeException(nameof(amountMinor));

            Code = code;
            AmountMinor = amountMinor;
        }

        public string Code { get; }

        public long AmountMinor { get; }
    }

    public sealed class DeliveryDiscount
    {
        public DeliveryDiscount(Guid discountTypeId, long sumMinor)
        {
            if (discountTypeId == Guid.Empty)
                throw new ArgumentException("Discount type ID is required.", nameof(discountTypeId));

            // Zero is rejected along with negatives, so a discount always has a positive sum.
            if (sumMinor <= 0)
                throw new ArgumentOutOfRangeException(nameof(sumMinor));

            DiscountTypeId = discountTypeId;
            SumMinor = sumMinor;
        }

        public Guid DiscountTypeId { get; }

        public long SumMinor { get; }
    }

    public sealed class DeliveryGiftLine
    {
        public DeliveryGiftLine(Guid iikoProductId, int amount)
        {
            if (iikoProductId == Guid.Empty)
                throw new ArgumentException("Gift product ID is required.", nameof(iikoProductId));

            // Amount is a whole int count and must be greater than zero.
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount));

            IikoProductId = iikoProductId;
            Amount = amount;
        }

        public Guid IikoProductId { get; }

        public int Amount { get; }
    }

    public sealed class DeliveryFeeLine
    {
        public DeliveryFeeLine(Guid iikoProductId, long priceMinor)
        {
            if (iikoProductId == Guid.Empty)
                throw new ArgumentException("Delivery fee product ID is required.", nameof(iikoProductId));

            // Zero is rejected along with negatives, so a fee line always has a positive price.
            if (priceMinor <= 0)
                throw new ArgumentOutOfRangeException(nameof(priceMinor));

            IikoProductId = iikoProductId;
            PriceMinor = priceMinor;
        }

        public Guid IikoProductId { get; }

        public long PriceMinor { get; }
    }
}
