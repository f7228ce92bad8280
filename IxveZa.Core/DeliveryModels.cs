/*
 * Defines the immutable input for claiming a delivery order and the snapshot types that describe
 * an order's lines. DeliveryClaimCommand copies its sequences into read-only lists and then runs
 * Validate, so any constructed command has passed every cross-field rule. The client, guest,
 * product, modifier and external-data types check their own IDs and ranges in their constructors,
 * before a command is built from them. Address and the snapshot types store values as given
 * without checks. Payments, discounts and gift lines stay null when absent, so Validate can tell
 * absent from empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;

namespace IxveZa.Core
{
    public sealed class DeliveryClaimCommand
    {
        public DeliveryClaimCommand(
            Guid commandEventId, Guid tenantId, Guid organizationId, string externalOrderId,
            Guid orderId, Guid deliveryId, int? deliveryNumber, DateTime creationTime,
            DateTime expectedDeliveryTime, int? durationMinutes, string phone,
            DeliveryAddress address, Guid orderTypeId, Guid operatorUserId,
            DeliveryClient client, DeliveryGuest guest, IEnumerable<DeliveryProduct> products,
            string externalNumber, string originName, IEnumerable<ExternalDataItem> publicExternalData,
            Guid backendOrderId, string source, string claimToken, DateTime leaseUntilUtc,
            DeliveryPayment payment = null, IEnumerable<DeliveryPaymentEntry> payments = null,
            IEnumerable<DeliveryDiscount> discounts = null,
            IEnumerable<DeliveryGiftLine> giftLines = null, DeliveryFeeLine deliveryFeeLine = null,
            string comment = null)
        {
            CommandEventId = commandEventId; TenantId = tenantId; OrganizationId = organizationId;
            ExternalOrderId = externalOrderId; OrderId = orderId; DeliveryId = deliveryId;
            DeliveryNumber = deliveryNumber; CreationTime = creationTime; ExpectedDeliveryTime = expectedDeliveryTime;
            DurationMinutes = durationMinutes; Phone = phone; Address = address; OrderTypeId = orderTypeId;
            // Products and PublicExternalData turn null into an empty list, and Validate then
            // rejects an empty Products list.
            OperatorUserId = operatorUserId; Client = client; Guest = guest; Products = ReadOnly(products);
            ExternalNumber = externalNumber; OriginName = originName;
            PublicExternalData = ReadOnly(publicExternalData); BackendOrderId = backendOrderId; Source = source;
            ClaimToken = claimToken; LeaseUntilUtc = leaseUntilUtc; Payment = payment;
            // The optional lists stay null when absent. This matters because Validate rejects an
            // empty Payments list but accepts an empty Discounts or GiftLines list.
            Payments = payments == null ? null : ReadOnly(payments); Discounts = discounts == null ? null : ReadOnly(discounts);
            GiftLines = giftLines == null ? null : ReadOnly(giftLines); DeliveryFeeLine = deliveryFeeLine;
            Comment = comment;
            // Runs last because Validate reads the properties rather than the constructor
            // arguments; on any failure the constructor throws and no command is produced.
            Validate();
        }

        public Guid CommandEventId { get; }
        public Guid TenantId { get; }
        public Guid OrganizationId { get; }
        public string ExternalOrderId { get; }
        public Guid OrderId { get; }
        public Guid DeliveryId { get; }
        public int? DeliveryNumber { get; }
        public DateTime CreationTime { get; }
        public DateTime ExpectedDeliveryTime { get; }
        public int? DurationMinutes { get; }
        public string Phone { get; }
        public DeliveryAddress Address { get; }
        public Guid OrderTypeId { get; }
        public Guid OperatorUserId { get; }
        public DeliveryClient Client { get; }
        public DeliveryGuest Guest { get; }
        public IReadOnlyList<DeliveryProduct> Products { get; }
        public string ExternalNumber { get; }
        public string OriginName { get; }
        public IReadOnlyList<ExternalDataItem> PublicExternalData { get; }
        public Guid BackendOrderId { get; }
        public string Source { get; }
        public string ClaimToken { get; }
        public DateTime LeaseUntilUtc { get; }
        public DeliveryPayment Payment { get; }
        public IReadOnlyList<DeliveryPaymentEntry> Payments { get; }
        public IReadOnlyList<DeliveryDiscount> Discounts { get; }
        public IReadOnlyList<DeliveryGiftLine> GiftLines { get; }
        public DeliveryFeeLine DeliveryFeeLine { get; }
        public string Comment { get; }

        /// <summary>
        /// Applies the rules in a fixed order and throws on the first failure:
        /// ArgumentNullException for a missing client or guest, ArgumentException otherwise. It
        /// reads only immutable properties, so calling it again on a built command gives the same
        /// outcome.
        /// </summary>
        public void Validate()
        {
            // Each of these eight IDs must differ from Guid.Empty; Require names the failing
            // property in the message.
            Require(CommandEventId, nameof(CommandEventId));
            Require(TenantId, nameof(TenantId));
            Require(OrganizationId, nameof(OrganizationId));
            Require(OrderId, nameof(OrderId));
            Require(DeliveryId, nameof(DeliveryId));
            Require(OrderTypeId, nameof(OrderTypeId));
            Require(OperatorUserId, nameof(OperatorUserId));
            Require(BackendOrderId, nameof(BackendOrderId));
            if (string.IsNullOrWhiteSpace(ExternalOrderId))
            {
                throw new ArgumentException("ExternalOrderId is required.");
            }
            // Source must be one of three exact strings compared with ==, which is ordinal, so
            // "Website" with a capital letter fails.
            if (Source != "call_center" && Source != "mobile_app" && Source != "website")
            {
                throw new ArgumentException("Source is invalid.");
            }
            if (string.IsNullOrWhiteSpace(ClaimToken)) { throw new ArgumentException("ClaimToken is required."); }
            // Only DateTimeKind.Unspecified is rejected, so both Utc and Local lease times are
            // accepted.
            if (LeaseUntilUtc.Kind == DateTimeKind.Unspecified) { throw new ArgumentException("LeaseUntilUtc must carry an explicit kind."); }
            // An empty ExternalNumber passes, since only null or more than 50 characters fails.
            // OriginName, by contrast, must have 1 to 20 characters.
            if (ExternalNumber == null || ExternalNumber.Length > 50)
            {
                throw new ArgumentException("ExternalNumber must be present and no longer than 50 characters.");
            }
            if (OriginName == null || OriginName.Length == 0 || OriginName.Length > 20)
            {
                throw new ArgumentException("OriginName must be 1..20 characters.");
            }
            if (CreationTime.Kind == DateTimeKind.Unspecified
                || ExpectedDeliveryTime.Kind == DateTimeKind.Unspecified)
            {
                throw new ArgumentException("Command times must carry an explicit UTC/local kind.");
            }
            // Equal times are allowed; only an expected time strictly before the creation time
            // fails.
            if (ExpectedDeliveryTime < CreationTime)
            {
                throw new ArgumentException("ExpectedDeliveryTime cannot precede CreationTime.");
            }
            // Null skips this check and zero is accepted.
            if (DurationMinutes.HasValue && DurationMinutes.Value < 0)
            {
                throw new ArgumentException("DurationMinutes cannot be negative.");
            }
            if (Client == null) { throw new ArgumentNullException(nameof(Client)); }
            if (Guest == null) { throw new ArgumentNullException(nameof(Guest)); }
            if (Products == null || Products.Count == 0)
            {
                throw new ArgumentException("At least one product is required.");
            }
            // ItemId must be unique across product lines; two lines with the same ItemId fail even
            // if their ProductId values differ.
            if (Products.Select(x => x.ItemId).Distinct().Count() != Products.Count)
            {
                throw new ArgumentException("Product item IDs must be unique.");
            }
            // Modifier item IDs are pooled across all products, so one modifier ItemId under two
            // different products counts as a duplicate. Products and modifiers are checked
            // separately, so a modifier may share an ItemId with a product line.
            var modifierIds = Products.SelectMany(x => x.Modifiers).Select(x => x.ItemId).ToList();
            if (modifierIds.Distinct().Count() != modifierIds.Count)
            {
                throw new ArgumentException("Modifier item IDs must be unique.");
            }
            // Null means no list was given; a list that is present but empty is rejected.
            if (Payments != null && Payments.Count == 0)
            {
                throw new ArgumentException("Payments must be non-empty when present.");
            }
            // The null-entry check runs before the uniqueness check below, because that check
            // reads x.Code on every entry.
            if (Payments != null && Payments.Any(x => x == null))
            {
                throw new ArgumentException("Payments cannot contain null items.");
            }
            // Codes are compared ordinally, so codes that differ only in letter case count as
            // distinct.
            if (Payments != null && Payments.Select(x => x.Code).Distinct(StringComparer.Ordinal).Count() != Payments.Count)
            {
                throw new ArgumentException("Payment codes must be unique.");
            }
            // When Payments is given, the singular Payment must be present and, by the next check,
            // equal to the first entry. For example, Payment with code A and 1500 minor units
            // requires Payments[0] to have code A and 1500.
            if (Payments != null && Payment == null)
            {
                throw new ArgumentException("Payments requires the legacy singular Payment field.");
            }
            if (Payment != null && Payments != null
                && (Payments[0].Code != Payment.Code || Payments[0].AmountMinor != Payment.AmountMinor))
            {
                throw new ArgumentException("The first payment entry must mirror Payment.");
            }
            // Non-empty discounts, non-empty gift lines or a fee line need Payment or Payments.
            // Payments without Payment has already thrown above, so in effect Payment must be
            // present.
            if (((Discounts != null && Discounts.Count > 0) || (GiftLines != null && GiftLines.Count > 0) || DeliveryFeeLine != null)
                && Payment == null && Payments == null)
            {
                throw new ArgumentException("Checkout discounts, gift lines and delivery fee require a payment field.");
            }
            if (Discounts != null && Discounts.Any(x => x == null))
            {
                throw new ArgumentException("Discounts cannot contain null items.");
            }
            // Each discount type may appear once; null entries were rejected just above, so
            // reading DiscountTypeId never meets a null.
            if (Discounts != null && Discounts.Select(x => x.DiscountTypeId).Distinct().Count() != Discounts.Count)
            {
                throw new ArgumentException("Discount type IDs must be unique.");
            }
            // Gift lines are checked only for null entries; repeated gift lines pass.
            if (GiftLines != null && GiftLines.Any(x => x == null))
            {
                throw new ArgumentException("GiftLines cannot contain null items.");
            }
            // PublicExternalData is never null here, because the constructor turned null into an
            // empty list.
            if (PublicExternalData.Any(x => x == null))
            {
                throw new ArgumentException("PublicExternalData cannot contain null items.");
            }
            // The key ixveza.command_hash is refused in caller-supplied data, matched exactly by
            // ordinal comparison.
            if (PublicExternalData.Any(x => string.Equals(
                x.Key, "ixveza.command_hash", StringComparison.Ordinal)))
            {
                throw new ArgumentException("The command hash external-data key is reserved by the worker.");
            }
            // Keys must be unique under ordinal comparison; for example "a" and "A" are two
            // different keys and both pass.
            if (PublicExternalData.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != PublicExternalData.Count)
            {
                throw new ArgumentException("External data keys must be unique.");
            }
        }

        /// <summary>
        /// Copies the sequence into a new list before wrapping it, so later changes to the caller's
        /// collection do not show through; null becomes an empty collection.
        /// </summary>
        private static ReadOnlyCollection<T> ReadOnly<T>(IEnumerable<T> value)
        {
            return new ReadOnlyCollection<T>((value ?? Enumerable.Empty<T>()).ToList());
        }

        private static void Require(Guid value, string name)
        {
            // Throws ArgumentException whose message starts with the property name, for example
            // "TenantId is required."
            if (value == Guid.Empty) { throw new ArgumentException(name + " is required."); }
        }
    }

    /// <summary>
    /// Plain holder with no validation: every text part may be null, and RegionId and StreetId are
    /// optional.
    /// </summary>
    public sealed class DeliveryAddress
    {
        public DeliveryAddress(
            string line1, string line2, Guid? regionId, Guid? streetId, string street,
            string house, string building, string flat, string entrance, string floor,
            string doorphone, string index, string externalCartographyId, string additionalInfo)
        {
            Line1 = line1; Line2 = line2; RegionId = regionId; StreetId = streetId;
            Street = street; House = house; Building = building; Flat = flat; Entrance = entrance;
            Floor = floor; Doorphone = doorphone; Index = index;
            ExternalCartographyId = externalCartographyId; AdditionalInfo = additionalInfo;
        }
        public string Line1 { get; }
        public string Line2 { get; }
        public Guid? RegionId { get; }
        public Guid? StreetId { get; }
        public string Street { get; }
        public string House { get; }
        public string Building { get; }
        public string Flat { get; }
        public string Entrance { get; }
        public string Floor { get; }
        public string Doorphone { get; }
        public string Index { get; }
        public string ExternalCartographyId { get; }
        public string AdditionalInfo { get; }
    }

    public sealed class DeliveryClient
    {
        /// <summary>
        /// Only Id is checked; name, phone, email and birthday may be null.
        /// </summary>
        public DeliveryClient(Guid id, string name, string phone, string email, DateTime? birthday)
        { Id = id; Name = name; Phone = phone; Email = email; Birthday = birthday;
          if (id == Guid.Empty) { throw new ArgumentException("Client ID is required."); } }
        public Guid Id { get; }
        public string Name { get; }
        public string Phone { get; }
        public string Email { get; }
        public DateTime? Birthday { get; }
    }

    public sealed class DeliveryGuest
    {
        /// <summary>
        /// Only the ID is required; the name may be null.
        /// </summary>
        public DeliveryGuest(Guid id, string name) { Id = id; Name = name;
            if (id == Guid.Empty) { throw new ArgumentException("Guest ID is required."); } }
        public Guid Id { get; }
        public string Name { get; }
    }

    public sealed class DeliveryProduct
    {
        public DeliveryProduct(Guid itemId, Guid productId, decimal amount, Guid? sizeId, int course,
            decimal? predefinedPrice, IEnumerable<DeliveryModifier> modifiers)
        {
            // Both IDs must be non-empty; SizeId and PredefinedPrice are optional, and Course has
            // no range check.
            if (itemId == Guid.Empty || productId == Guid.Empty)
            { throw new ArgumentException("Product and item IDs are required."); }
            // Amount is a fractional quantity from 0.001 to 999.999 inclusive; 0.5 passes, while 0
            // or 1000 throws ArgumentOutOfRangeException.
            if (amount < 0.001m || amount > 999.999m) { throw new ArgumentOutOfRangeException(nameof(amount)); }
            ItemId = itemId; ProductId = productId; Amount = amount; SizeId = sizeId;
            Course = course; PredefinedPrice = predefinedPrice;
            // Null modifiers become an empty list, which Validate needs when it flattens modifiers
            // across all products.
            Modifiers = new ReadOnlyCollection<DeliveryModifier>((modifiers ?? Enumerable.Empty<DeliveryModifier>()).ToList());
        }
        public Guid ItemId { get; }
        public Guid ProductId { get; }
        public decimal Amount { get; }
        public Guid? SizeId { get; }
        public int Course { get; }
        public decimal? PredefinedPrice { get; }
        public IReadOnlyList<DeliveryModifier> Modifiers { get; }
    }

    public sealed class DeliveryModifier
    {
        public DeliveryModifier(Guid itemId, Guid productId, Guid? productGroupId, int amount,
            int? payableAmount, decimal? predefinedPrice)
        {
            if (itemId == Guid.Empty || productId == Guid.Empty)
            { throw new ArgumentException("Modifier and item IDs are required."); }
            // Modifier amounts are whole numbers from 1 to 999, unlike the fractional product
            // amounts.
            if (amount < 1 || amount > 999) { throw new ArgumentOutOfRangeException(nameof(amount)); }
            ItemId = itemId; ProductId = productId; ProductGroupId = productGroupId; Amount = amount;
            PayableAmount = payableAmount; PredefinedPrice = predefinedPrice;
        }
        public Guid ItemId { get; }
        public Guid ProductId { get; }
        public Guid? ProductGroupId { get; }
        public int Amount { get; }
        public int? PayableAmount { get; }
        public decimal? PredefinedPrice { get; }
    }

    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string key, string value)
        {
            // The key needs at least one non-whitespace character and at most 256 characters. A
            // null value is stored as an empty string, and values up to 32000 characters are kept.
            if (string.IsNullOrWhiteSpace(key) || key.Length > 256)
            { throw new ArgumentException("External data key must be 1..256 characters."); }
            if (value != null && value.Length > 32000)
            { throw new ArgumentException("External data value exceeds 32000 characters."); }
            Key = key; Value = value ?? string.Empty;
        }
        public string Key { get; }
        public string Value { get; }
    }

    /// <summary>
    /// Holds an order's identifying data and lines without validation: IDs may be empty and null
    /// collections become empty lists.
    /// </summary>
    public sealed class DeliverySnapshot
    {
        public DeliverySnapshot(
            Guid orderId,
            Guid deliveryId,
            Guid orderTypeId,
            string externalNumber,
            string originName,
            Guid guestId,
            string guestName,
            IEnumerable<SnapshotProduct> products,
            IEnumerable<ExternalDataItem> publicExternalData)
        {
            OrderId = orderId;
            DeliveryId = deliveryId;
            OrderTypeId = orderTypeId;
            ExternalNumber = externalNumber;
            OriginName = originName;
            GuestId = guestId;
            GuestName = guestName;
            Products = new ReadOnlyCollection<SnapshotProduct>((products ?? Enumerable.Empty<SnapshotProduct>()).ToList());
            PublicExternalData = new ReadOnlyCollection<ExternalDataItem>(
                (publicExternalData ?? Enumerable.Empty<ExternalDataItem>()).ToList());
        }

        public Guid OrderId { get; }
        public Guid DeliveryId { get; }
        public Guid OrderTypeId { get; }
        public string ExternalNumber { get; }
        public string OriginName { get; }
        public Guid GuestId { get; }
        public string GuestName { get; }
        public IReadOnlyList<SnapshotProduct> Products { get; }
        public IReadOnlyList<ExternalDataItem> PublicExternalData { get; }
    }

    public sealed class SnapshotProduct
    {
        public SnapshotProduct(Guid itemId, Guid productId, decimal amount, IEnumerable<SnapshotModifier> modifiers)
        {
            ItemId = itemId;
            ProductId = productId;
            Amount = amount;
            Modifiers = new ReadOnlyCollection<SnapshotModifier>((modifiers ?? Enumerable.Empty<SnapshotModifier>()).ToList());
        }

        public Guid ItemId { get; }
        public Guid ProductId { get; }
        public decimal Amount { get; }
        public IReadOnlyList<SnapshotModifier> Modifiers { get; }
    }

    public sealed class SnapshotModifier
    {
        /// <summary>
        /// Amount is a decimal here, while DeliveryModifier uses an int, and no range is enforced.
        /// </summary>
        public SnapshotModifier(Guid itemId, Guid productId, Guid? productGroupId, decimal amount)
        {
            ItemId = itemId;
            ProductId = productId;
            ProductGroupId = productGroupId;
            Amount = amount;
        }

        public Guid ItemId { get; }
        public Guid ProductId { get; }
        public Guid? ProductGroupId { get; }
        public decimal Amount { get; }
    }
}
