/*
 * Defines the status enums and lowercase string constants that describe guest lookup results,
 * guest sources, QR scan events and coupon operation outcomes, and normalizes the QR consume
 * setting.
 */
namespace EldaNix
{
    internal enum GuestResolveStatus
    {
        Found,
        Created,
        NotFound,
        Unsupported,
        Failure,
    }

    internal static class GuestQrEvents
    {
        public const string Barcode = "barcode";
        public const string Card = "card";
        public const string Dialog = "dialog";
    }

    internal static class GuestSources
    {
        public const string Qr = "qr";
        public const string ButtonPhone = "button_phone";
        public const string ButtonCard = "button_card";
        public const string CardTrack = "card_track";
        public const string IikoCustomer = "iiko_customer";
    }

    /// <summary>
    /// Keeps a definite rejection apart from a transient failure, so callers can tell the two
    /// outcomes apart.
    /// </summary>
    internal enum CouponOpStatus
    {
        Success,
        DefinitivelyRejected,
        TransientFailure,
    }

    internal static class GuestResolutions
    {
        public const string Found = "found";
        public const string Created = "created";
        public const string NotFound = "not_found";
        public const string Unsupported = "unsupported";
        public const string Error = "error";
    }
}

namespace EldaNix
{
    /// <summary>Whether a scanned guest QR is consumed (kept from iikoFront's own barcode handling).</summary>
    internal static class GuestQrConsume
    {
        public const string Auto = "auto";
        public const string Always = "always";
        public const string Never = "never";

        /// <summary>
        /// Trims and lowercases the input, then keeps it only if it equals "always" or "never";
        /// null, empty or any other text becomes "auto", so " Never " yields "never" and "yes"
        /// yields "auto".
        /// </summary>
        public static string Normalize(string value)
        {
            var mode = (value ?? string.Empty).Trim().ToLowerInvariant();
            return mode == Always || mode == Never ? mode : Auto;
        }
    }
}
