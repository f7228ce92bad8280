/*
 * Turns the HTTP status code and raw body of a guest-resolve call into a GuestResolveOutcome, and
 * maps that outcome's status to a GuestResolutions value through Resolution. Classify parses the
 * body first, then branches on the status code, so one parsed response serves every branch.
 * CouponOpOutcome only pairs a coupon status with its typed response.
 */
using System;
using Newtonsoft.Json;
using EldaNix.Models;

namespace EldaNix
{
    internal sealed class CouponOpOutcome<TResponse> where TResponse : class
    {
        public CouponOpStatus Status { get; set; }
        public TResponse Response { get; set; }
    }

    internal sealed class GuestResolveOutcome
    {
        public GuestResolveStatus Status { get; private set; }
        public int HttpStatus { get; private set; }
        public GuestResolveResponse Response { get; private set; }
        public string Resolution {
            get {
                // Failure, and any status not listed here, becomes GuestResolutions.Error.
                switch (Status) {
                    case GuestResolveStatus.Found: return GuestResolutions.Found;
                    case GuestResolveStatus.Created: return GuestResolutions.Created;
                    case GuestResolveStatus.NotFound: return GuestResolutions.NotFound;
                    case GuestResolveStatus.Unsupported: return GuestResolutions.Unsupported;
                    default: return GuestResolutions.Error;
                }
            }
        }
        public static GuestResolveOutcome Failed(int httpStatus) {
            return new GuestResolveOutcome { Status = GuestResolveStatus.Failure, HttpStatus = httpStatus };
        }
        public static GuestResolveOutcome Classify(int httpStatus, string body) {
            GuestResolveResponse response = null;
            // A body that is empty or not valid JSON leaves response null, so a 200 with a broken
            // body ends as Failure, not as an exception.
            try {
                if (!string.IsNullOrWhiteSpace(body)) response = JsonConvert.DeserializeObject<GuestResolveResponse>(body);
            } catch (JsonException) { response = null; }
            if (httpStatus == 200 || httpStatus == 201) {
                if (response == null || string.IsNullOrWhiteSpace(response.GuestId)) return Failed(httpStatus);
                // An explicit "created" wins on any success code, and a 201 counts as created
                // unless the body says "found". Examples: 201 with no status gives Created, 201
                // with "found" gives Found, and 200 with "created" gives Created.
                bool created = string.Equals(response.Status, "created", StringComparison.OrdinalIgnoreCase) ||
                    (httpStatus == 201 && !string.Equals(response.Status, "found", StringComparison.OrdinalIgnoreCase));
                return new GuestResolveOutcome { Status = created ? GuestResolveStatus.Created : GuestResolveStatus.Found, HttpStatus = httpStatus, Response = response };
            }
            if (httpStatus == 404) {
                // A 404 counts as NotFound only when the error text contains "guest not found".
                // Any other 404 is Failure, so a wrong route is not read as a missing guest.
                bool notFound = response != null && response.Error != null &&
                    response.Error.IndexOf("guest not found", StringComparison.OrdinalIgnoreCase) >= 0;
                return new GuestResolveOutcome { Status = notFound ? GuestResolveStatus.NotFound : GuestResolveStatus.Failure, HttpStatus = httpStatus };
            }
            if (httpStatus == 405 || httpStatus == 501) return new GuestResolveOutcome { Status = GuestResolveStatus.Unsupported, HttpStatus = httpStatus };
            return Failed(httpStatus);
        }
    }
}
