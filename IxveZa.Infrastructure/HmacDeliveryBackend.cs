/*
 * Sends signed JSON requests to a delivery backend for one node, terminal group, external point
 * and organization, all taken from the options. Each public call serializes a private request
 * class with shared camelCase settings that leave out nulls. It then builds the message through
 * Create, which adds an API key, timestamp, nonce and HMAC-SHA256 signature, sends it, and maps
 * the HTTP status to a return value or an exception. Street sync goes through a second client with
 * a longer timeout; every other call uses the main client. Claim responses carry a claim token and
 * lease expiry, and state and cancellation reports send a claim token of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxveZa.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace IxveZa.Infrastructure
{
    public sealed class HmacDeliveryBackend : IDeliveryBackend, ICancellationBackend, IDeliveryStatusBackend, IStreetSyncBackend, IDisposable
    {
        const string JsonMediaType = "application/json";
        private readonly DeliveryBackendOptions options;
        private readonly HttpClient http;
        private readonly HttpClient streetHttp;
        private readonly JsonSerializerSettings json;
        /// <summary>
        /// UTF-8 bytes of the configured secret, the HMAC key for every request signature.
        /// </summary>
        private readonly byte[] secret;

        public HmacDeliveryBackend(DeliveryBackendOptions options, HttpMessageHandler handler = null)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            options.Validate();
            secret = Encoding.UTF8.GetBytes(options.Secret);
            // With an injected handler, only http owns it (disposeHandler true) and streetHttp
            // passes false, so the shared handler is disposed once, through http. Without a
            // handler, each client creates and owns its own.
            http = handler == null ? new HttpClient() : new HttpClient(handler, true);
            streetHttp = handler == null ? new HttpClient() : new HttpClient(handler, false);
            // Trimming and then appending one slash leaves exactly one trailing slash, so relative
            // paths append to the base path. A base ending in /api becomes /api/, and
            // v1/plugin/streets then resolves to /api/v1/plugin/streets; without the slash,
            // resolution would drop the api segment.
            http.BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/");
            streetHttp.BaseAddress = http.BaseAddress;
            http.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
            // Never below 30 seconds: TimeoutSeconds 10 gives 35, while TimeoutSeconds 3 gives
            // max(30, 28) = 30.
            streetHttp.Timeout = TimeSpan.FromSeconds(Math.Max(30, options.TimeoutSeconds + 25));
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
            streetHttp.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
            // Used both to serialize bodies and to read responses: camelCase names give wire
            // fields such as nodeId, null properties are omitted from bodies, and DateTime values
            // are handled as UTC.
            json = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };
        }

        /// <summary>
        /// Returns null on 204, when the body deserializes to null, or when it has no order. Any
        /// other non-success status, including 404, throws DeliveryBackendException, because this
        /// call does not go through ThrowIfUnsupported.
        /// </summary>
        public async Task<DeliveryClaimCommand> ClaimAsync(CancellationToken cancellationToken)
        {
            var body = Serialize(new ClaimRequest(options.NodeId, options.TerminalGroupId, options.ExternalPointId, options.OrganizationId, options.LeaseSeconds));
            using (var request = Create(HttpMethod.Post, options.ClaimPath, body))
            using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // 204 is checked before IsSuccessStatusCode because 204 is itself a success code
                // and would otherwise be parsed as an empty claim.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new DeliveryBackendException("Claim failed with HTTP " + ((int)response.StatusCode) + ".");
                }
                var claimed = JsonConvert.DeserializeObject<ClaimResponse>(responseBody, json);
                // The null-conditional chain stops at a null claimed before claimed.ClaimToken is
                // read; the token and lease come from the envelope, not from the order.
                var command = claimed?.Order?.ToCommand(claimed.ClaimToken, claimed.LeaseUntil);
                // Any exception Validate throws propagates out of ClaimAsync, so no command
                // reaches the caller without passing it.
                command?.Validate();
                return command;
            }
        }

        /// <summary>
        /// Posts one state event and never reads the response body.
        /// </summary>
        public async Task ReportStateAsync(DeliveryStateEvent stateEvent, CancellationToken cancellationToken)
        {
            if (stateEvent == null)
            {
                throw new ArgumentNullException(nameof(stateEvent));
            }
            // The Reconciliation flag picks the sub-path under the same order: the GUID is written
            // in the hyphenated 36-character D form, followed by /reconciliation or /events.
            var path = "/v1/plugin/orders/" + stateEvent.BackendOrderId.ToString("D") + (stateEvent.Reconciliation ? "/reconciliation" : "/events");
            var body = Serialize(new EventRequest(stateEvent));
            using (var request = Create(HttpMethod.Post, path, body))
            using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // 409 is tested before the general failure so callers can tell a conflict from
                // other errors by exception type.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new DeliveryBackendConflictException("State event failed with HTTP 409.");
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new DeliveryBackendException("State event failed with HTTP " + ((int)response.StatusCode) + ".");
                }
            }
        }

        /// <summary>
        /// Claims one pending cancellation for the configured scope, or returns null on 204.
        /// </summary>
        public async Task<CancellationClaim> ClaimCancellationAsync(CancellationToken cancellationToken)
        {
            var body = Serialize(new ScopeRequest(options.NodeId, options.TerminalGroupId, options.ExternalPointId, options.OrganizationId));
            using (var request = Create(HttpMethod.Post, "/v1/plugin/cancellations/claim", body))
            using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // This runs before the 204 and success checks, so a 404 or 405 without a JSON
                // error body raises DeliveryEndpointUnsupportedException instead of the generic
                // failure.
                ThrowIfUnsupported(response, responseBody, "cancellation claim");
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new DeliveryBackendException("Cancellation claim failed with HTTP " + ((int)response.StatusCode) + ".");
                }
                var claimed = JsonConvert.DeserializeObject<CancellationClaimResponse>(responseBody, json);
                // Unlike ClaimAsync, a null deserialization here, such as a literal null body, is
                // an error and not "nothing claimed".
                if (claimed == null)
                {
                    throw new DeliveryBackendException("Cancellation claim returned an empty response.");
                }
                return new CancellationClaim(claimed.OrderId, claimed.IikoOrderId, claimed.IikoDeliveryId, claimed.Reason, claimed.Comment, claimed.ClaimToken, claimed.LeaseUntil);
            }
        }

        /// <summary>
        /// Sends a cancellation outcome to the order's /cancellation path, checking first for 404
        /// or 405 from a missing endpoint.
        /// </summary>
        public async Task ReportCancellationAsync(CancellationReport report, CancellationToken cancellationToken)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            var path = "/v1/plugin/orders/" + report.BackendOrderId.ToString("D") + "/cancellation";
            var body = Serialize(new CancellationReportRequest(report));
            using (var request = Create(HttpMethod.Post, path, body))
            using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ThrowIfUnsupported(response, responseBody, "cancellation result");
                if (!response.IsSuccessStatusCode)
                {
                    throw new DeliveryBackendException("Cancellation result failed with HTTP " + ((int)response.StatusCode) + ".");
                }
            }
        }

        /// <summary>
        /// Uploads the full street snapshot for the configured scope with PUT.
        /// </summary>
        public async Task SyncStreetsAsync(IEnumerable<StreetSnapshotItem> streets, DateTime snapshotAtUtc, CancellationToken cancellationToken)
        {
            // ToUniversalTime treats an Unspecified DateTime as local time before converting. The
            // streets sequence is enumerated once, inside StreetSyncRequest.
            var body = Serialize(new StreetSyncRequest(options.NodeId, options.TerminalGroupId, options.ExternalPointId, options.OrganizationId, snapshotAtUtc.ToUniversalTime(), streets));
            using (var request = Create(HttpMethod.Put, "/v1/plugin/streets", body))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source fires at the same limit as streetHttp's own timeout, or
                // earlier if the caller's token is cancelled; for example, TimeoutSeconds 20 gives
                // 45 seconds for both.
                timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(30, options.TimeoutSeconds + 25)));
                using (var response = await streetHttp.SendAsync(request, timeout.Token).ConfigureAwait(false))
                {
                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    ThrowIfUnsupported(response, responseBody, "street sync");
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new DeliveryBackendException("Street sync failed with HTTP " + ((int)response.StatusCode) + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Posts a delivery status to the order's /delivery-status path, with the same 404/405
        /// handling and failure checks as the cancellation report.
        /// </summary>
        public async Task ReportDeliveryStatusAsync(DeliveryStatusEvent statusEvent, CancellationToken cancellationToken)
        {
            if (statusEvent == null) throw new ArgumentNullException(nameof(statusEvent));
            var path = "/v1/plugin/orders/" + statusEvent.BackendOrderId.ToString("D") + "/delivery-status";
            var body = Serialize(new DeliveryStatusRequest(statusEvent));
            using (var request = Create(HttpMethod.Post, path, body))
            using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ThrowIfUnsupported(response, responseBody, "delivery status");
                if (!response.IsSuccessStatusCode)
                {
                    throw new DeliveryBackendException("Delivery status failed with HTTP " + ((int)response.StatusCode) + ".");
                }
            }
        }

        /// <summary>
        /// Tells a missing endpoint apart from an application error on 404 and 405; any other
        /// status returns at once. A JSON body with a non-blank error field returns without
        /// throwing, which leaves the caller's success check to throw DeliveryBackendException.
        /// Non-JSON bodies, a missing content type, malformed JSON or a blank error all throw
        /// DeliveryEndpointUnsupportedException.
        /// </summary>
        private void ThrowIfUnsupported(HttpResponseMessage response, string responseBody, string operation)
        {
            if (response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != HttpStatusCode.MethodNotAllowed)
            {
                return;
            }
            // MediaType excludes parameters, so a charset suffix on the header does not affect the
            // prefix test below.
            var mediaType = response.Content.Headers.ContentType?.MediaType;
            if (!string.IsNullOrWhiteSpace(mediaType)
                && mediaType.StartsWith(JsonMediaType, StringComparison.OrdinalIgnoreCase))
            {
                // A body that fails to parse as an envelope is swallowed and treated the same as
                // one with no error field.
                try
                {
                    var envelope = JsonConvert.DeserializeObject<ErrorEnvelope>(responseBody, json);
                    if (envelope != null && !string.IsNullOrWhiteSpace(envelope.Error))
                    {
                        return;
                    }
                }
                catch (JsonException)
                {
                }
            }
            throw new DeliveryEndpointUnsupportedException("IxveZa " + operation + " endpoint is not supported by the backend deployment.");
        }

        /// <summary>
        /// Builds a fresh signed request per call, with its own timestamp and nonce. Each public
        /// method creates and disposes its request within one send.
        /// </summary>
        private HttpRequestMessage Create(HttpMethod method, string path, string body)
        {
            // The leading slash is trimmed so the URI stays relative to BaseAddress; /v1/... would
            // resolve from the host root and drop the base path.
            var request = new HttpRequestMessage(method, path.TrimStart('/'));
            request.Content = new StringContent(body, Encoding.UTF8, JsonMediaType);
            // Unix seconds formatted with the invariant culture, so the digits don't depend on the
            // current culture.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var nonce = Guid.NewGuid().ToString("D");
            string bodyHash;
            using (var sha256 = SHA256.Create())
            {
                // The hash covers the same UTF-8 bytes that the StringContent above sends, so the
                // body encoding there and here must stay the same.
                bodyHash = Hex(sha256.ComputeHash(Encoding.UTF8.GetBytes(body)));
            }
            // The signed path is resolved against http.BaseAddress, which streetHttp shares, so it
            // includes the base path prefix. AbsolutePath leaves out any query string.
            var pathAndQuery = new Uri(http.BaseAddress, path.TrimStart('/')).AbsolutePath;
            // Five fields joined by newlines, in this order: timestamp, nonce, upper-case method,
            // absolute path, body hash. For example, a PUT to v1/plugin/streets under base /api/
            // signs <seconds>\n<nonce>\nPUT\n/api/v1/plugin/streets\n<64 hex chars>.
            var canonical = timestamp + "\n" + nonce + "\n" + method.Method.ToUpperInvariant() + "\n" + pathAndQuery + "\n" + bodyHash;
            using (var hmac = new HMACSHA256(secret))
            {
                // HMAC-SHA256 gives 32 bytes, so the signature is 64 lowercase hex characters.
                var signature = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
                // TryAddWithoutValidation skips header-format parsing, and its bool result is
                // ignored.
                request.Headers.TryAddWithoutValidation("X-API-Key", options.ApiKey);
                request.Headers.TryAddWithoutValidation("X-Timestamp", timestamp);
                // The nonce doubles as X-Request-ID, so this header value is part of the signed
                // string.
                request.Headers.TryAddWithoutValidation("X-Request-ID", nonce);
                request.Headers.TryAddWithoutValidation("X-Signature", signature);
            }
            return request;
        }

        private static string Hex(byte[] value)
        {
            // BitConverter writes upper-case hyphenated pairs, for example bytes 0xAB, 0x01 give
            // "AB-01", which becomes "ab01".
            return BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant();
        }

        private string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, json);
        }

        /// <summary>
        /// streetHttp goes first; with an injected handler, disposing http also disposes that
        /// handler, so both clients are released by the time it goes.
        /// </summary>
        public void Dispose()
        {
            streetHttp.Dispose();
            http.Dispose();
        }

        /// <summary>
        /// Body of the cancellation claim, sent as nodeId, terminalGroupId, externalPointId and
        /// organizationId, with null values omitted.
        /// </summary>
        private sealed class ScopeRequest
        {
            public ScopeRequest(string nodeId, string terminalGroupId, string externalPointId, string organizationId)
            {
                NodeId = nodeId;
                TerminalGroupId = terminalGroupId;
                ExternalPointId = externalPointId;
                OrganizationId = organizationId;
            }

            public string NodeId { get; }
            public string TerminalGroupId { get; }
            public string ExternalPointId { get; }
            public string OrganizationId { get; }
        }

        /// <summary>
        /// Missing fields deserialize to defaults such as Guid.Empty and DateTime.MinValue, without
        /// raising an error.
        /// </summary>
        private sealed class CancellationClaimResponse
        {
            public Guid OrderId { get; set; }
            public Guid IikoOrderId { get; set; }
            public Guid IikoDeliveryId { get; set; }
            public string Reason { get; set; }
            public string Comment { get; set; }
            public string ClaimToken { get; set; }
            public DateTime LeaseUntil { get; set; }
        }

        private sealed class CancellationReportRequest
        {
            public CancellationReportRequest(CancellationReport report)
            {
                EventId = report.EventId;
                ClaimToken = report.ClaimToken;
                // The enum name is fully lowercased, not camelCased, so a two-word member name
                // becomes one lowercase word.
                Result = report.Result.ToString().ToLowerInvariant();
                DetailCode = report.DetailCode;
            }

            public Guid EventId { get; }
            public string ClaimToken { get; }
            public string Result { get; }
            public string DetailCode { get; }
        }

        private sealed class StreetSyncRequest
        {
            public StreetSyncRequest(string nodeId, string terminalGroupId, string externalPointId, string organizationId, DateTime snapshotAt, IEnumerable<StreetSnapshotItem> streets)
            {
                NodeId = nodeId;
                TerminalGroupId = terminalGroupId;
                ExternalPointId = externalPointId;
                OrganizationId = organizationId;
                SnapshotAt = snapshotAt;
                // A null input becomes an empty array, so the body always carries a streets array.
                Streets = (streets ?? Enumerable.Empty<StreetSnapshotItem>()).ToArray();
            }

            public string NodeId { get; }
            public string TerminalGroupId { get; }
            public string ExternalPointId { get; }
            public string OrganizationId { get; }
            public DateTime SnapshotAt { get; }
            public StreetSnapshotItem[] Streets { get; }
        }

        private sealed class DeliveryStatusRequest
        {
            public DeliveryStatusRequest(DeliveryStatusEvent statusEvent)
            {
                EventId = statusEvent.EventId;
                // The enum name is sent with its original casing, unlike the lowercased Result in
                // CancellationReportRequest.
                Status = statusEvent.Status.ToString();
                // ToUniversalTime converts an Unspecified value as if it were local time.
                OccurredAt = statusEvent.OccurredAtUtc.ToUniversalTime();
            }
            public Guid EventId { get; }
            public string Status { get; }
            public DateTime OccurredAt { get; }
        }

        private sealed class ErrorEnvelope
        {
            /// <summary>
            /// The only field ThrowIfUnsupported reads from a 404 or 405 body.
            /// </summary>
            public string Error { get; set; }
        }

        private sealed class ClaimRequest
        {
            public ClaimRequest(string nodeId, string terminalGroupId, string externalPointId, string organizationId, int leaseSeconds)
            {
                NodeId = nodeId;
                TerminalGroupId = terminalGroupId;
                ExternalPointId = externalPointId;
                OrganizationId = organizationId;
                LeaseSeconds = leaseSeconds;
            }

            public string NodeId { get; }
            public string TerminalGroupId { get; }
            public string ExternalPointId { get; }
            public string OrganizationId { get; }
            /// <summary>
            /// Lease length asked for on claim, taken from options.LeaseSeconds.
            /// </summary>
            public int LeaseSeconds { get; }
        }

        private sealed class ClaimResponse
        {
            public ClaimOrder Order { get; set; }
            public string ClaimToken { get; set; }
            public DateTime LeaseUntil { get; set; }
        }

        private sealed class ClaimOrder
        {
            public Guid Id { get; set; }
            public Guid EventId { get; set; }
            public Guid TenantId { get; set; }
            public Guid OrganizationId { get; set; }
            public string Source { get; set; }
            public string ExternalOrderId { get; set; }
            public Guid IikoOrderId { get; set; }
            public Guid IikoDeliveryId { get; set; }
            public int? DeliveryNumber { get; set; }
            public DateTime CreationTime { get; set; }
            public DateTime ExpectedDeliveryTime { get; set; }
            public int? DurationMinutes { get; set; }
            public string Phone { get; set; }
            public DeliveryAddress Address { get; set; }
            public Guid OrderTypeId { get; set; }
            public Guid OperatorUserId { get; set; }
            public DeliveryClient Client { get; set; }
            public DeliveryGuest Guest { get; set; }
            public DeliveryProduct[] Products { get; set; }
            public string ExternalNumber { get; set; }
            public string OriginName { get; set; }
            public ExternalDataItem[] PublicExternalData { get; set; }
            public ClaimPayment Payment { get; set; }
            public ClaimPaymentEntry[] Payments { get; set; }
            public ClaimDiscount[] Discounts { get; set; }
            public ClaimGiftLine[] GiftLines { get; set; }
            public ClaimDeliveryFeeLine DeliveryFeeLine { get; set; }
            public string Comment { get; set; }
            /// <summary>
            /// Maps wire fields positionally into DeliveryClaimCommand, with Id and Source late in
            /// the list and the claim token and lease taken from the envelope. Null nested objects
            /// and arrays stay null. Non-null arrays go through Select, which is deferred, so each
            /// ToModel runs only when the command enumerates the sequence.
            /// </summary>
            public DeliveryClaimCommand ToCommand(string claimToken, DateTime leaseUntil)
            {
                return new DeliveryClaimCommand(EventId, TenantId, OrganizationId, ExternalOrderId, IikoOrderId, IikoDeliveryId, DeliveryNumber, CreationTime, ExpectedDeliveryTime, DurationMinutes, Phone, Address, OrderTypeId, OperatorUserId, Client, Guest, Products, ExternalNumber, OriginName, PublicExternalData, Id, Source, claimToken, leaseUntil, Payment?.ToModel(), Payments?.Select(x => x.ToModel()), Discounts?.Select(x => x.ToModel()), GiftLines?.Select(x => x.ToModel()), DeliveryFeeLine?.ToModel(), Comment);
            }
        }

        private sealed class ClaimPayment
        {
            public string Method { get; set; }
            public string Code { get; set; }
            public long AmountMinor { get; set; }
            public string ExternalPaymentId { get; set; }
            public ClaimPaymentChange Change { get; set; }
            /// <summary>
            /// A null Change maps to a null DeliveryPaymentChange; otherwise only From is carried
            /// over.
            /// </summary>
            public DeliveryPayment ToModel() { return new DeliveryPayment(Method, Code, AmountMinor, ExternalPaymentId, Change == null ? null : new DeliveryPaymentChange(Change.From)); }
        }
        private sealed class ClaimPaymentChange
        {
            public long From { get; set; }
        }
        private sealed class ClaimPaymentEntry
        {
            public string Code { get; set; }
            public long AmountMinor { get; set; }
            public DeliveryPaymentEntry ToModel() { return new DeliveryPaymentEntry(Code, AmountMinor); }
        }
        private sealed class ClaimDiscount
        {
            public Guid DiscountTypeId { get; set; }
            public long SumMinor { get; set; }
            public DeliveryDiscount ToModel() { return new DeliveryDiscount(DiscountTypeId, SumMinor); }
        }
        private sealed class ClaimGiftLine
        {
            public Guid IikoProductId { get; set; }
            public int Amount { get; set; }
            public DeliveryGiftLine ToModel() { return new DeliveryGiftLine(IikoProductId, Amount); }
        }
        private sealed class ClaimDeliveryFeeLine
        {
            public Guid IikoProductId { get; set; }
            public long PriceMinor { get; set; }
            public DeliveryFeeLine ToModel() { return new DeliveryFeeLine(IikoProductId, PriceMinor); }
        }

        private sealed class EventRequest
        {
            public EventRequest(DeliveryStateEvent e)
            {
                EventId = e.EventId;
                Source = e.Source;
                // The wire state string is whatever DeliveryProcessor.ToWireState returns for this
                // event's state.
                State = DeliveryProcessor.ToWireState(e.State);
                ClaimToken = e.ClaimToken;
                DetailCode = e.DetailCode;
                IikoOrderId = e.IikoOrderId;
                IikoDeliveryId = e.IikoDeliveryId;
            }

            public Guid EventId { get; }
            public string Source { get; }
            public string State { get; }
            public string ClaimToken { get; }
            public string DetailCode { get; }
            public Guid IikoOrderId { get; }
            public Guid IikoDeliveryId { get; }
        }
    }
}
