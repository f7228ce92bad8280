/*
 * Exercises the HMAC-signed delivery backend client against an in-memory HttpMessageHandler, so no
 * network is used. Handler records every request with its body and answers through a replaceable
 * Respond delegate. The facts swap that delegate between calls to produce different status codes.
 * They check the canonical text that gets signed, how a claim response is mapped into a command,
 * and which exception each error response becomes. Options supplies the fixed credentials and ids
 * for every backend built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxveZa.Core;
using IxveZa.Infrastructure;
using Xunit;

namespace Backend.Tests
{
    public class HmacDeliveryBackendTests
    {
        /// <summary>
        /// Transport that keeps each request with its body and returns whatever Respond builds. Its
        /// default answer is 204 with an empty body.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            public readonly List<Tuple<HttpRequestMessage, string>> Requests = new List<Tuple<HttpRequestMessage, string>>();
            public Func<HttpRequestMessage, HttpResponseMessage> Respond = r => new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent("") };

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The body is read here, during the send, so facts can hash exactly what was
                // transmitted.
                Requests.Add(Tuple.Create(request, await request.Content.ReadAsStringAsync()));
                return Respond(request);
            }
        }

        /// <summary>
        /// Builds options with a fixed key, secret and ids. The base URL may carry a path, and that
        /// path then prefixes every endpoint path.
        /// </summary>
        internal static DeliveryBackendOptions Options(string baseUrl = "http://127.0.0.1:5080")
        {
            return new DeliveryBackendOptions
            {
                BaseUrl = baseUrl, ApiKey = "key", Secret = "secret",
                NodeId = "22222222-0000-0000-0000-000000000001", TerminalGroupId = "22222222-0000-0000-0000-000000000002",
                ExternalPointId = "point-1", OrganizationId = "org-1"
            };
        }

        /// <summary>
        /// Produces lower-case hex with no separators, the form the signature header uses.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        [Fact]
        public async Task Requests_are_signed_over_timestamp_nonce_method_path_and_body()
        {
            var handler = new Handler();
            using (var backend = new HmacDeliveryBackend(Options("http://127.0.0.1:5080/base"), handler))
                Assert.Null(await backend.ClaimAsync(CancellationToken.None));

            var request = handler.Requests.Single().Item1;
            var body = handler.Requests.Single().Item2;
            string H(string name) => request.Headers.GetValues(name).Single();
            // The signed text joins five parts with newlines: the timestamp, the request id, the
            // method, the full URL path including the /base prefix, and the SHA-256 hex of the
            // body. The signature header must be HMAC-SHA256 of that text under the secret.
            var canonical = H("X-Timestamp") + "\n" + H("X-Request-ID") + "\nPOST\n/base/v1/plugin/claims\n"
                + Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body)));
            Assert.Equal("key", H("X-API-Key"));
            Assert.Equal(Hex(new HMACSHA256(Encoding.UTF8.GetBytes("secret")).ComputeHash(Encoding.UTF8.GetBytes(canonical))), H("X-Signature"));
            // The claim body names the configured terminal group and asks for a 60-second lease.
            Assert.Contains("\"terminalGroupId\":\"22222222-0000-0000-0000-000000000002\"", body);
            Assert.Contains("\"leaseSeconds\":60", body);
        }

        [Fact]
        public async Task Claim_response_becomes_a_command()
        {
            var orderId = Guid.NewGuid();
            var handler = new Handler
            {
                Respond = r => new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(@"{""claimToken"":""tok"",""leaseUntil"":""2030-01-01T00:00:00Z"",""order"":{
                        ""id"":""" + Guid.NewGuid() + @""",""eventId"":""" + Guid.NewGuid() + @""",""source"":""website"",""tenantId"":""" + Guid.NewGuid() + @""",""organizationId"":""" + Guid.NewGuid() + @""",""externalOrderId"":""e1"",
                        ""iikoOrderId"":""" + orderId + @""",""iikoDeliveryId"":""" + Guid.NewGuid() + @""",""deliveryNumber"":5,
                        ""creationTime"":""2030-01-01T10:00:00Z"",""expectedDeliveryTime"":""2030-01-01T11:00:00Z"",""phone"":""+79001234567"",
                        ""address"":{""street"":""Ленина"",""house"":""1""},""orderTypeId"":""" + Guid.NewGuid() + @""",""operatorUserId"":""" + Guid.NewGuid() + @""",
                        ""client"":{""id"":""" + Guid.NewGuid() + @""",""name"":""Иван""},""guest"":{""id"":""" + Guid.NewGuid() + @""",""name"":""Иван""},
                        ""products"":[{""itemId"":""" + Guid.NewGuid() + @""",""productId"":""" + Guid.NewGuid() + @""",""amount"":2,""predefinedPrice"":100,""modifiers"":[]}],
                        ""externalNumber"":""A-5"",""originName"":""site"",""publicExternalData"":[{""key"":""site.order"",""value"":""5""}],
                        ""payment"":{""method"":""online"",""code"":""CARD"",""amountMinor"":20000,""change"":null}}}", Encoding.UTF8, "application/json")
                }
            };
            using (var backend = new HmacDeliveryBackend(Options(), handler))
            {
                var command = await backend.ClaimAsync(CancellationToken.None);
                // OrderId is filled from the point-of-sale order id in the response, not from the
                // order's own id field. The claim token comes from the top level of the response,
                // outside the order object.
                Assert.Equal(orderId, command.OrderId);
                Assert.Equal("tok", command.ClaimToken);
                Assert.Equal("Ленина", command.Address.Street);
                Assert.Equal(20000, command.Payment.AmountMinor);
                Assert.Equal("5", command.PublicExternalData.Single().Value);
            }
        }

        [Fact]
        public async Task Conflict_and_unsupported_endpoints_are_told_apart()
        {
            // Every request gets 409 here. Reporting a state must post to the events endpoint and
            // then surface the 409 as a conflict exception.
            var handler = new Handler { Respond = r => new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("") } };
            using (var backend = new HmacDeliveryBackend(Options(), handler))
            {
                var stateEvent = new DeliveryStateEvent(Guid.NewGuid(), Guid.NewGuid(), "site", DeliveryJournalState.CreatedVerified, "tok", "FINGERPRINT_OK", Guid.NewGuid(), Guid.NewGuid(), false);
                await Assert.ThrowsAsync<DeliveryBackendConflictException>(() => backend.ReportStateAsync(stateEvent, CancellationToken.None));
                Assert.EndsWith("/events", handler.Requests.Last().Item1.RequestUri.AbsolutePath);

                handler.Respond = r => new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("nope") };
                // A 404 with a non-JSON body is read as an endpoint that the server does not
                // offer.
                await Assert.ThrowsAsync<DeliveryEndpointUnsupportedException>(() => backend.ClaimCancellationAsync(CancellationToken.None));

                handler.Respond = r => new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"error\":\"order_not_found\"}", Encoding.UTF8, "application/json") };
                // A 404 that carries a JSON error is an ordinary backend error instead.
                // ThrowsAsync matches the exact type, so this also shows that the
                // unsupported-endpoint exception is not thrown.
                await Assert.ThrowsAsync<DeliveryBackendException>(() => backend.ClaimCancellationAsync(CancellationToken.None));
            }
        }
    }
}
