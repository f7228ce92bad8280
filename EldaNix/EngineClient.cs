using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldaNix.Models;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace EldaNix
{
    /// <summary>
    /// HttpClient wrapper around the loyalty engine endpoints the plugin uses:
    /// POST /api/v1/loyalty/calculate, /hold, /confirm, /cancel, /refund, /accrue, the coupon
    /// and guest-resolve endpoints, plus GET /api/v1/loyalty/operations/accrual/status.
    /// Serializes requests with Newtonsoft.Json, signs them via <see cref="HmacSigner"/>, and
    /// applies a <see cref="CancellationTokenSource"/> of <see cref="TimeoutSeconds"/> seconds.
    /// On the loyalty path any failure (timeout, network error, non-success HTTP status, JSON
    /// parse error) is logged and surfaced to the caller as <see langword="null"/> so the POS
    /// can serve the sale without loyalty rather than hang on an engine outage.
    /// </summary>
    /// <remarks>
    /// An instance holds one shared <see cref="HttpClient"/> that is reused for every call, so
    /// connections are reused. The per-request <c>Content-Type</c> comes from each payload's own
    /// content headers rather than the shared <c>DefaultRequestHeaders</c>.
    /// <para>
    /// Because it holds a live <see cref="HttpClient"/>, <see cref="EngineClient"/> implements
    /// <see cref="IDisposable"/>; call <see cref="Dispose"/> to release the connection pool and
    /// response buffers.
    /// </para>
    /// </remarks>
    internal sealed class EngineClient : IDisposable
    {
        /// <summary>
        /// Used for both the shared HttpClient.Timeout and every per-request
        /// CancellationTokenSource, and quoted in the timeout logs, so changing it moves all three.
        /// </summary>
        private const int TimeoutSeconds = 3;
        private const string JsonMediaType = "application/json";

        private readonly HttpClient _http;
        private readonly PluginConfig _config;
        private readonly HmacSigner _signer;
        private readonly JsonSerializerSettings _jsonSettings;
        private bool _disposed;

        public EngineClient(PluginConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _signer = new HmacSigner(config.KeyId, config.Secret);
            // Trailing slashes are trimmed and exactly one is added back so relative paths like
            // "api/v1/..." resolve beneath the base path. Without a trailing slash, Uri resolution
            // would replace the base's last segment instead of appending to it.
            _http = new HttpClient { BaseAddress = new Uri(config.BaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
            // Null properties are omitted from the JSON. This changes the exact bytes that are
            // signed, sent and hashed into requestHash, so every serialization here must use these
            // settings.
            _jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        }

        public Task<CalculateResponse> Calculate(CalculateRequest request) => PostAsync<CalculateRequest, CalculateResponse>("api/v1/loyalty/calculate", request);
        public Task<HoldResponse> Hold(HoldRequest request) => PostAsync<HoldRequest, HoldResponse>("api/v1/loyalty/hold", request);
        public Task<ConfirmResponse> Confirm(ConfirmRequest request) => PostAsync<ConfirmRequest, ConfirmResponse>("api/v1/loyalty/confirm", request);
        public Task<CancelResponse> Cancel(CancelRequest request) => PostAsync<CancelRequest, CancelResponse>("api/v1/loyalty/cancel", request);
        public Task<RefundResponse> Refund(RefundRequest request) => PostAsync<RefundRequest, RefundResponse>("api/v1/loyalty/refund", request);
        public Task<AccrueResponse> Accrue(AccrueRequest request) => PostAsync<AccrueRequest, AccrueResponse>("api/v1/loyalty/accrue", request);

        public Task<AccrualOperationStatusResponse> GetAccrualStatus(AccrueRequest request)
        {
            // The status endpoint is a GET carrying a derived requestHash — SHA-256 of the same
            // serialized payload an accrue POST of this request would carry — and signs an
            // empty body.
            string canonicalPayload = Serialize(request);
            string requestHash;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(canonicalPayload));
                // BitConverter yields dash-separated uppercase pairs. Stripping the dashes and
                // lowercasing gives 64 lowercase hex characters for the 32-byte digest, which need
                // no URI escaping.
                requestHash = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }

            // Escape each value: organizationId/sourceRefId have no format guarantee —
            // concatenating them raw could produce a malformed or different URI.
            string pathAndQuery = "api/v1/loyalty/operations/accrual/status"
                + "?organizationId=" + Uri.EscapeDataString(request.OrganizationId)
                + "&sourceRefId=" + Uri.EscapeDataString(request.SourceRefId)
                + "&requestHash=" + requestHash;
            // The relative URI resolves against BaseAddress, the same way the POST paths do.
            HttpRequestMessage getRequest = new HttpRequestMessage(HttpMethod.Get, pathAndQuery);
            _signer.SignRequest(getRequest, bodyString: string.Empty);

            // Hashing, escaping and signing run outside the send's try, so their exceptions reach
            // the caller and only the send itself collapses to null. SendAndDisposeAsync disposes
            // the message once the send finishes.
            return SendAndDisposeAsync<AccrualOperationStatusResponse>(getRequest, pathAndQuery);
        }

        // Unlike the loyalty calculate/hold/confirm/cancel path above, these coupon calls are
        // NOT best-effort: a failure must propagate to the caller rather than collapse to null,
        // because the cashier flow needs to distinguish "seller rejected" from "engine
        // unavailable". Consequently this path logs its own warnings and never routes through
        // the null-collapsing SendAsync<TResponse> helper used by PostAsync — the outcome is
        // carried by the returned CouponOpOutcome<T> instead.
        public Task<CouponOpOutcome<CouponHoldResponse>> HoldCoupon(CouponHoldRequest request)
            => SendCouponOpAsync<CouponHoldRequest, CouponHoldResponse>("api/v1/loyalty/coupon/hold", request, definitiveRejectionCode: (System.Net.HttpStatusCode)422);
        /// <summary>
        /// Confirm, cancel and redeem-cancel treat 409 Conflict as the definitive rejection, while
        /// hold uses 422. Every other non-2xx status is reported as transient.
        /// </summary>
        public Task<CouponOpOutcome<CouponConfirmResponse>> ConfirmCouponHold(CouponConfirmRequest request)
            => SendCouponOpAsync<CouponConfirmRequest, CouponConfirmResponse>("api/v1/loyalty/coupon/confirm", request, definitiveRejectionCode: System.Net.HttpStatusCode.Conflict);
        public Task<CouponOpOutcome<CouponCancelHoldResponse>> CancelCouponHold(CouponCancelHoldRequest request)
            => SendCouponOpAsync<CouponCancelHoldRequest, CouponCancelHoldResponse>("api/v1/loyalty/coupon/cancel", request, definitiveRejectionCode: System.Net.HttpStatusCode.Conflict);
        public Task<CouponOpOutcome<CouponRedeemCancelResponse>> CancelCouponRedeem(CouponRedeemCancelRequest request)
            => SendCouponOpAsync<CouponRedeemCancelRequest, CouponRedeemCancelResponse>("api/v1/loyalty/coupon/redeem/cancel", request, definitiveRejectionCode: System.Net.HttpStatusCode.Conflict);

        // Best-effort: returns a classified outcome instead of throwing. No request-body log —
        // it can contain a live QR string.
        public async Task<GuestResolveOutcome> ResolveGuest(GuestResolveRequest request)
        {
            // Serialization and signing are inside this try too, so any exception becomes
            // Failed(0), with 0 passed where a response status would go.
            try
            {
                string body = Serialize(request);
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, "api/v1/loyalty/guest/resolve"))
                {
                    message.Content = new StringContent(body, Encoding.UTF8, JsonMediaType);
                    _signer.SignRequest(message, body);
                    using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
                    using (HttpResponseMessage response = await _http.SendAsync(message, timeout.Token).ConfigureAwait(false))
                    {
                        // The body is read for every status because Classify decides from the
                        // status and the body together.
                        string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A failure must not read as "delivered".
                        GuestResolveOutcome outcome = GuestResolveOutcome.Classify((int)response.StatusCode, responseBody);
                        // Only Failure and Unsupported are logged, and only with their status and
                        // resolution. Other outcomes return silently.
                        if (outcome.Status == GuestResolveStatus.Failure || outcome.Status == GuestResolveStatus.Unsupported)
                        {
                            PluginContext.Log.Warn(string.Format(
                                "EldaNix: {0} returned HTTP {1} ", "api/v1/loyalty/guest/resolve", outcome.HttpStatus)
                                + "(" + outcome.Resolution + "); guest stays identified by phone");
                        }
                        return outcome;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                PluginContext.Log.Warn("EldaNix: " + "api/v1/loyalty/guest/resolve"
                    + " failed: " + ex.GetType().Name + "; guest stays identified by phone");
                return GuestResolveOutcome.Failed(0);
            }
        }

        private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body)
            where TResponse : class
        {
            // The single serialized string is both sent and signed, so the signature covers
            // exactly the body bytes. Serialization and signing run before SendAsync's try, so
            // their exceptions propagate instead of becoming null.
            string json = Serialize(body);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path))
            {
                request.Content = new StringContent(json, Encoding.UTF8, JsonMediaType);
                _signer.SignRequest(request, json);
                // Awaited inside the using so the message is not disposed while it is still being
                // sent.
                return await SendAsync<TResponse>(request, path).ConfigureAwait(false);
            }
        }

        // Shared by PostAsync and GetAccrualStatus, so the payload hashed for the
        // requestHash matches the request body an accrue POST of the same object carries.
        private string Serialize<TRequest>(TRequest body)
            => JsonConvert.SerializeObject(body, _jsonSettings);

        /// <summary>
        /// Runs <paramref name="request"/> through <see cref="SendAsync{TResponse}"/> and disposes it afterward.
        /// </summary>
        /// <remarks>
        /// Used for the GET that carries no request body, whose message is created by the caller and
        /// must outlive the send.
        /// </remarks>
        private async Task<TResponse> SendAndDisposeAsync<TResponse>(HttpRequestMessage request, string path)
            where TResponse : class
        {
            // Awaiting inside the using keeps the message alive until the response is buffered,
            // then disposes it.
            using (request)
            {
                return await SendAsync<TResponse>(request, path).ConfigureAwait(false);
            }
        }

        private async Task<CouponOpOutcome<TResponse>> SendCouponOpAsync<TRequest, TResponse>(string path, TRequest body, System.Net.HttpStatusCode definitiveRejectionCode)
            where TResponse : class
        {
            // Uses the same settings as Serialize, so coupon bodies get the same null omission as
            // the loyalty calls.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(body, _jsonSettings);

            // Request message lifetime is deliberately scoped to the whole send, not just
            // SendAsync. The request may contain coupon data; leaving cleanup to finalizers
            // would make its retention timing unpredictable.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path))
            {
                request.Content = new StringContent(json, Encoding.UTF8, JsonMediaType);
                _signer.SignRequest(request, json);

                try
                {
                    // A per-request deadline covers connection establishment, request writing,
                    // and response buffering without changing the shared client timeout.
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
                    using (HttpResponseMessage response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        // Read before the status checks, but the content is used only on success.
                        string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // Checked before IsSuccessStatusCode. Both rejection codes are non-2xx, so
                        // reversing the order would log and return them as transient.
                        if (response.StatusCode == definitiveRejectionCode)
                        {
                            // The definitive rejection is its own outcome; it must never
                            // double as a generic transport failure.
                            PluginContext.Log.Warn($"EldaNix: {path} rejected (HTTP {(int)response.StatusCode}); not retrying");
                            return new CouponOpOutcome<TResponse> { Status = CouponOpStatus.DefinitivelyRejected };
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            PluginContext.Log.Warn($"EldaNix: {path} returned HTTP {(int)response.StatusCode}; will retry");
                            return new CouponOpOutcome<TResponse> { Status = CouponOpStatus.TransientFailure };
                        }

                        // A literal JSON null body still returns Success, with a null Response.
                        TResponse payload = Newtonsoft.Json.JsonConvert.DeserializeObject<TResponse>(content, _jsonSettings);
                        return new CouponOpOutcome<TResponse> { Status = CouponOpStatus.Success, Response = payload };
                    }
                }
                catch (TaskCanceledException cancelled)
                {
                    // Explicit catch order preserves TaskCanceledException's narrower meaning
                    // (timeout) instead of collapsing it into a different transient case.
                    PluginContext.Log.Warn($"EldaNix: {path} timed out after {TimeoutSeconds}s: {cancelled.Message}; will retry");
                    return new CouponOpOutcome<TResponse> { Status = CouponOpStatus.TransientFailure };
                }
                catch (HttpRequestException httpEx)
                {
                    PluginContext.Log.Warn($"EldaNix: {path} network error: {httpEx.Message}; will retry");
                    return new CouponOpOutcome<TResponse> { Status = CouponOpStatus.TransientFailure };
                }
                catch (JsonException jsonEx)
                {
                    PluginContext.Log.Warn($"EldaNix: {path} response parse error: {jsonEx.Message}; will retry");
                    return new CouponOpOutcome<TResponse> { Status = CouponOpStatus.TransientFailure };
                }
                catch (Exception ex)
                {
                    // Any other exception also maps to TransientFailure, so only the configured
                    // rejection code ever yields DefinitivelyRejected.
                    PluginContext.Log.Error($"EldaNix: unexpected error calling {path}: {ex.GetType().Name}: {ex.Message}; will retry");
                    return new CouponOpOutcome<TResponse> { Status = CouponOpStatus.TransientFailure };
                }
            }
        }

        /// <summary>
        /// Sends the signed <paramref name="request"/> and maps every outcome onto the best-effort contract: a 2xx
        /// JSON body is returned; anything else (timeout, network error, non-success status, parse error) is logged
        /// and returns <see langword="null"/> so the POS serves the sale without loyalty.
        /// </summary>
        /// <remarks>
        /// The caller owns the message and disposes it; this method never does.
        /// </remarks>
        private async Task<TResponse> SendAsync<TResponse>(HttpRequestMessage request, string pathLabel)
            where TResponse : class
        {
            try
            {
                // Per-request deadline of TimeoutSeconds; it spans the whole SendAsync, so
                // response buffering is covered too.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutSeconds)))
                using (HttpResponseMessage response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false))
                {
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The error body is read but not logged.
                    if (!response.IsSuccessStatusCode)
                    {
                        PluginContext.Log.Warn("EldaNix: engine call to " + pathLabel + " returned "
                            + $"HTTP {(int)response.StatusCode}; falling back to no loyalty");
                        return null;
                    }

                    // A literal JSON null body returns null here, which the caller cannot tell
                    // apart from a failure.
                    return JsonConvert.DeserializeObject<TResponse>(content, _jsonSettings);
                }
            }
            catch (TaskCanceledException timeout)
            {
                PluginContext.Log.Warn("EldaNix: engine call to " + pathLabel + " timed out after "
                    + $"{TimeoutSeconds}s: {timeout.Message}; serving without loyalty");
                return null;
            }
            catch (HttpRequestException httpEx)
            {
                PluginContext.Log.Warn("EldaNix: engine call to " + pathLabel + " network error: "
                    + $"{httpEx.Message}; serving without loyalty");
                return null;
            }
            catch (JsonException jsonEx)
            {
                PluginContext.Log.Warn("EldaNix: engine call to " + pathLabel + " response parse error: "
                    + $"{jsonEx.Message}; serving without loyalty");
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("EldaNix: unexpected error calling " + pathLabel + ": "
                    + $"{ex.GetType().Name}: {ex.Message}; serving without loyalty");
                return null;
            }
        }

        /// <summary>
        /// Releases the underlying <see cref="HttpClient"/>. Subsequent calls are ignored, so disposing the same
        /// instance twice is a no-op rather than an <c>ObjectDisposedException</c>.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set first, so a repeated Dispose returns before touching the client.
            _disposed = true;
            _http.Dispose();
        }
    }
}
