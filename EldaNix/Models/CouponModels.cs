/*
 * Response shapes for the coupon hold cancel, coupon redemption cancel and guest resolve calls,
 * which Newtonsoft.Json maps from the camelCase property names in each JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace EldaNix.Models
{
    public sealed class CouponCancelHoldResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }
    }

    public sealed class CouponRedeemCancelResponse
    {
        [JsonProperty("couponRedemptionId")]
        public string CouponRedemptionId { get; set; }

        [JsonProperty("reversedAmount")]
        public long ReversedAmount { get; set; }

        [JsonProperty("alreadyExisted")]
        public bool AlreadyExisted { get; set; }
    }

    public sealed class GuestResolveResponse
    {
        [JsonProperty("guestId")]
        public string GuestId { get; set; }

        /// <summary>
        /// Status is a string, not an enum, so any value the server sends deserializes without
        /// error.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("hasBonusWallet")]
        public bool HasBonusWallet { get; set; }

        [JsonProperty("bonusBalance")]
        public long BonusBalance { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
