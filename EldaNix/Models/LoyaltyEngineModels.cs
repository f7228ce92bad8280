/*
 * Defines the JSON contracts exchanged with the loyalty backend, each property mapped to a
 * camelCase key through Newtonsoft.Json attributes: requests to calculate an order, to hold,
 * confirm, cancel and refund wallet spends, to accrue points, to hold, confirm and reverse coupons
 * and to resolve a guest, along with the matching responses. Amounts are long integers, and those
 * documented here are in tiyn, so none is fractional. The hold, confirm, cancel, refund, accrue
 * and coupon requests each carry a sourceRefId beside their other ids. AccrueResponse,
 * CouponHoldResponse and CouponConfirmResponse report AlreadyExisted. Only GuestIdentifier has
 * computed members; the rest are plain property bags.
 */
using System;
using Newtonsoft.Json;

namespace EldaNix.Models
{
    /// <summary>Guest identifier — at least one of phone / cardTrack / id must be set (server enforces this).</summary>
    public sealed class GuestIdentifier
    {
        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("cardTrack")]
        public string CardTrack { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>Phone masked for safe logging: keep first 4, mask middle, keep last 3.</summary>
        public string MaskedPhone
        {
            get
            {
                // Null and empty both yield the "(no phone)" placeholder. Five characters or fewer
                // give a bare "****", which also keeps the Substring calls below within range,
                // since they need at least four characters.
                if (string.IsNullOrEmpty(Phone)) return "(no phone)";
                if (Phone.Length <= 5) return "****";
                // For "+70001234567" (12 characters) this gives "+700****567": the first four
                // characters, a fixed four-star mask regardless of how many are hidden, then the
                // last three.
                return Phone.Substring(0, 4) + "****" + Phone.Substring(Phone.Length - 3);
            }
        }

        /// <summary>
        /// Only null and empty are tested, so a whitespace-only value counts as set, and any one of
        /// the three identifiers makes the guest non-anonymous.
        /// </summary>
        public bool IsAnonymous => string.IsNullOrEmpty(Phone) && string.IsNullOrEmpty(CardTrack) && string.IsNullOrEmpty(Id);
    }

    public sealed class OrderItemSnapshot
    {
        [JsonProperty("productId")]
        public string ProductId { get; set; }

        /// <summary>Price in KZT tiyn (kopecks).</summary>
        [JsonProperty("price")]
        public long Price { get; set; }

        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("modifiers")]
        public string[] Modifiers { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Type uses the same documented values as AvailablePayment.Type, so a payment offered by a
    /// calculation is described with the same strings when sent back in an order.
    /// </summary>
    public sealed class PaymentSnapshot
    {
        /// <summary>"LOYALTY_WALLET" or "COUPON".</summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>Sum in KZT tiyn.</summary>
        [JsonProperty("sum")]
        public long Sum { get; set; }
    }

    public sealed class OrderSnapshot
    {
        /// <summary>
        /// Both arrays start empty, so a snapshot with no lines or payments is sent as two empty
        /// arrays instead of nulls.
        /// </summary>
        [JsonProperty("items")]
        public OrderItemSnapshot[] Items { get; set; } = Array.Empty<OrderItemSnapshot>();

        [JsonProperty("payments")]
        public PaymentSnapshot[] Payments { get; set; } = Array.Empty<PaymentSnapshot>();
    }

    /// <summary>
    /// Unlike the hold, accrue and coupon requests, a calculation carries no sourceRefId;
    /// CorrelationId is its only per-request reference.
    /// </summary>
    public sealed class CalculateRequest
    {
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        /// <summary>Shadow-only observation field. The backend hashes this identifier and ignores it for live calculations.</summary>
        [JsonProperty("correlationId")]
        public string CorrelationId { get; set; }

        [JsonProperty("guest")]
        public GuestIdentifier Guest { get; set; }

        [JsonProperty("order")]
        public OrderSnapshot Order { get; set; }

        [JsonProperty("coupon")]
        public string Coupon { get; set; }

        /// <summary>
        /// Starts empty, so a request with no manual conditions sends an empty array; AccrueRequest
        /// uses the same default.
        /// </summary>
        [JsonProperty("applicableManualConditions")]
        public string[] ApplicableManualConditions { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Sum is the amount asked for and OrderSum the order total; the amount actually reserved comes
    /// back in HoldResponse.HeldSum rather than being assumed equal to Sum.
    /// </summary>
    public sealed class HoldRequest
    {
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("guest")]
        public GuestIdentifier Guest { get; set; }

        [JsonProperty("walletId")]
        public string WalletId { get; set; }

        [JsonProperty("sum")]
        public long Sum { get; set; }

        [JsonProperty("orderSum")]
        public long OrderSum { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    /// <summary>
    /// ConfirmRequest, CancelRequest and RefundRequest serialize to identical JSON keys, so the
    /// body alone does not say which operation is meant; only the type, and whatever sends it,
    /// tells them apart.
    /// </summary>
    public sealed class ConfirmRequest
    {
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    public sealed class CancelRequest
    {
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    /// <summary>Cancels a CONFIRMED loyalty spend and returns points to the wallet. transactionId is the HOLD id.</summary>
    public sealed class RefundRequest
    {
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    /// <summary>Earns loyalty points for a closed bill (no prior hold). Posted to POST /api/v1/loyalty/accrue.</summary>
    public sealed class AccrueRequest
    {
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }

        [JsonProperty("guest")]
        public GuestIdentifier Guest { get; set; }

        [JsonProperty("order")]
        public OrderSnapshot Order { get; set; }

        [JsonProperty("applicableManualConditions")]
        public string[] ApplicableManualConditions { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Code is the coupon code and OrderTotal the order amount. The couponHoldId key returned in
    /// CouponHoldResponse is the same key that CouponConfirmRequest and CouponCancelHoldRequest
    /// send.
    /// </summary>
    public sealed class CouponHoldRequest
    {
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("guest")]
        public GuestIdentifier Guest { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("orderTotal")]
        public long OrderTotal { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    public sealed class CouponConfirmRequest
    {
        [JsonProperty("couponHoldId")]
        public string CouponHoldId { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    public sealed class CouponCancelHoldRequest
    {
        [JsonProperty("couponHoldId")]
        public string CouponHoldId { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    /// <summary>Reverses a materialized coupon redemption. couponRedemptionId is either the holdId (post-confirm) or the couponRedemptionId.</summary>
    public sealed class CouponRedeemCancelRequest
    {
        [JsonProperty("couponRedemptionId")]
        public string CouponRedemptionId { get; set; }

        [JsonProperty("sourceRefId")]
        public string SourceRefId { get; set; }
    }

    /// <summary>
    /// Identifies the guest by phone alone, whereas GuestIdentifier also accepts cardTrack or id.
    /// </summary>
    public sealed class GuestResolveRequest
    {
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("createIfMissing")]
        public bool CreateIfMissing { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("correlationId")]
        public string CorrelationId { get; set; }
    }

    public sealed class LoyaltyProgramResult
    {
        [JsonProperty("programId")]
        public string ProgramId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Discount in KZT tiyn (never fractional KZT).</summary>
        [JsonProperty("discountSum")]
        public long DiscountSum { get; set; }

        [JsonProperty("marginalSum")]
        public long MarginalSum { get; set; }
    }

    /// <summary>
    /// Type takes the same two documented values as PaymentSnapshot.Type. MaxSum, WalletId and
    /// Comment carry no defaults and hold whatever the backend sent.
    /// </summary>
    public sealed class AvailablePayment
    {
        /// <summary>"LOYALTY_WALLET" or "COUPON".</summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("maxSum")]
        public long MaxSum { get; set; }

        [JsonProperty("walletId")]
        public string WalletId { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }

    /// <summary>
    /// Code is display text, as its summary example shows, not a stable key; Sum carries the
    /// numeric amount.
    /// </summary>
    public sealed class DiscountResult
    {
        /// <summary>Humanized preview string. For example "3% от суммы заказа по карте TelmeDex" or "15000 Бонусов, списание".</summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("sum")]
        public long Sum { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }
    }

    public sealed class FreeProductResult
    {
        [JsonProperty("productId")]
        public string ProductId { get; set; }

        [JsonProperty("amount")]
        public int Amount { get; set; }
    }

    public sealed class EngineMetadata
    {
        [JsonProperty("tookMs")]
        public long TookMs { get; set; }

        [JsonProperty("rulesVersion")]
        public int RulesVersion { get; set; }

        [JsonProperty("degraded")]
        public bool Degraded { get; set; }
    }

    /// <summary>
    /// No array here has an initializer, so any key the backend leaves out, as documented for
    /// warnings, deserializes to null rather than an empty array; the same holds for Engine.
    /// </summary>
    public sealed class CalculateResponse
    {
        [JsonProperty("loyaltyProgramResults")]
        public LoyaltyProgramResult[] LoyaltyProgramResults { get; set; }

        [JsonProperty("availablePayments")]
        public AvailablePayment[] AvailablePayments { get; set; }

        /// <summary>Free products the engine granted.</summary>
        [JsonProperty("freeProducts")]
        public FreeProductResult[] FreeProducts { get; set; }

        [JsonProperty("discounts")]
        public DiscountResult[] Discounts { get; set; }

        /// <summary>Newer engines omit the field when there are no warnings.</summary>
        [JsonProperty("warnings")]
        public string[] Warnings { get; set; }

        [JsonProperty("engine")]
        public EngineMetadata Engine { get; set; }
    }

    public sealed class HoldResponse
    {
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        /// <summary>Bonuses actually reserved. May be less than Sum if the engine reduced the amount.</summary>
        [JsonProperty("heldSum")]
        public long HeldSum { get; set; }

        [JsonProperty("walletBalanceAfter")]
        public long WalletBalanceAfter { get; set; }
    }

    /// <summary>
    /// ConfirmResponse, CancelResponse and RefundResponse each hold only a boolean Ok, so a reply
    /// says nothing beyond success or failure.
    /// </summary>
    public sealed class ConfirmResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }
    }

    public sealed class CancelResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }
    }

    public sealed class RefundResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }
    }

    public sealed class AccrueResponse
    {
        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("programId")]
        public string ProgramId { get; set; }

        [JsonProperty("accruedSum")]
        public long AccruedSum { get; set; }

        [JsonProperty("walletBalanceAfter")]
        public long WalletBalanceAfter { get; set; }

        /// <summary>True when the backend returned the previously accrued result for the same (sourceRefId, organizationId).</summary>
        [JsonProperty("alreadyExisted")]
        public bool AlreadyExisted { get; set; }
    }

    /// <summary>
    /// State is a plain string rather than an enum, so an unexpected value deserializes without
    /// error and has to be compared as text.
    /// </summary>
    public sealed class AccrualOperationStatusResponse
    {
        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("programId")]
        public string ProgramId { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("requestHash")]
        public string RequestHash { get; set; }
    }

    public sealed class WalletBalance
    {
        [JsonProperty("walletId")]
        public string WalletId { get; set; }

        [JsonProperty("balance")]
        public long Balance { get; set; }
    }

    /// <summary>
    /// WalletBalances holds one entry per wallet, each with a long balance. Categories and Cards
    /// are string arrays with no initializer, so they are null when omitted.
    /// </summary>
    public sealed class GuestInfoResponse
    {
        [JsonProperty("walletBalances")]
        public WalletBalance[] WalletBalances { get; set; }

        /// <summary>Compatibility observability field: stable backend program ids, not names or personal data.</summary>
        [JsonProperty("categories")]
        public string[] Categories { get; set; }

        [JsonProperty("cards")]
        public string[] Cards { get; set; }
    }

    /// <summary>
    /// ExpiresAt stays raw text rather than a DateTime, so turning it into a point in time is left
    /// to the reader.
    /// </summary>
    public sealed class CouponHoldResponse
    {
        [JsonProperty("couponHoldId")]
        public string CouponHoldId { get; set; }

        [JsonProperty("discountSum")]
        public long DiscountSum { get; set; }

        /// <summary>ISO 8601 expiration time in UTC.</summary>
        [JsonProperty("expiresAt")]
        public string ExpiresAt { get; set; }

        [JsonProperty("alreadyExisted")]
        public bool AlreadyExisted { get; set; }
    }

    public sealed class CouponConfirmResponse
    {
        [JsonProperty("couponRedemptionId")]
        public string CouponRedemptionId { get; set; }

        [JsonProperty("discountSum")]
        public long DiscountSum { get; set; }

        [JsonProperty("alreadyExisted")]
        public bool AlreadyExisted { get; set; }
    }
}
