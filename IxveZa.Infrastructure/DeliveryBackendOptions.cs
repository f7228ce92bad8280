/*
 * Holds the settings for an HMAC-authenticated claim endpoint: base URL and claim path, key and
 * secret, identifiers, and lease and timeout lengths. Validate checks every rule in turn and
 * throws InvalidOperationException at the first one that fails.
 */
using System;

namespace IxveZa.Infrastructure
{
    public sealed class DeliveryBackendOptions
    {
        public string BaseUrl { get; set; }
        /// <summary>
        /// The default is only checked for being non-blank; its form as a path is not validated.
        /// </summary>
        public string ClaimPath { get; set; } = "/v1/plugin/claims";
        public string ApiKey { get; set; }
        public string Secret { get; set; }
        public string NodeId { get; set; }
        public string TerminalGroupId { get; set; }
        public string ExternalPointId { get; set; }
        public string OrganizationId { get; set; }
        public int LeaseSeconds { get; set; } = 60;
        public int TimeoutSeconds { get; set; } = 5;

        /// <summary>
        /// Checks run in a fixed order, so a configuration with several faults reports only the
        /// earliest.
        /// </summary>
        public void Validate()
        {
            Uri uri;
            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out uri)) throw new InvalidOperationException("BaseUrl must be an absolute URI.");
            if (string.IsNullOrWhiteSpace(ClaimPath)) throw new InvalidOperationException("ClaimPath is required.");
            if (string.IsNullOrWhiteSpace(ApiKey) || string.IsNullOrWhiteSpace(Secret))
                throw new InvalidOperationException("HMAC API key and secret are required.");
            Guid nodeId;
            Guid terminalGroupId;
            // Any format Guid.TryParse accepts passes, but the all-zero Guid is rejected like
            // unparsable text.
            if (!Guid.TryParse(NodeId, out nodeId) || nodeId == Guid.Empty)
                throw new InvalidOperationException("NodeId must be a non-empty UUID.");
            if (!Guid.TryParse(TerminalGroupId, out terminalGroupId) || terminalGroupId == Guid.Empty)
                throw new InvalidOperationException("TerminalGroupId must be a non-empty UUID.");
            // The check compares parsed values, so the same UUID written with braces in one field
            // and plain in the other is still rejected.
            if (nodeId == terminalGroupId)
                throw new InvalidOperationException("NodeId and TerminalGroupId must identify different entities.");
            if (string.IsNullOrWhiteSpace(ExternalPointId) || string.IsNullOrWhiteSpace(OrganizationId))
                throw new InvalidOperationException("ExternalPointId and OrganizationId are required.");
            // Both bounds are inclusive, so the default 60 passes, 10 and 300 pass, and 9 fails.
            if (LeaseSeconds < 10 || LeaseSeconds > 300) throw new InvalidOperationException("LeaseSeconds must be 10..300.");
            if (TimeoutSeconds < 1 || TimeoutSeconds > 60) throw new InvalidOperationException("TimeoutSeconds must be 1..60.");
        }
    }
}
