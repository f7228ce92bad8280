// DeliveryBackend: replacement of the IxveZa backend that 002 HmacDeliveryBackend calls. Listens on 127.0.0.1,
// checks the HMAC signature as HmacDeliveryBackend.Create computes it, serves the orders and cancellations the
// operator queued, and keeps every state event, cancellation result, delivery status and street snapshot reported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DeliveryBackend
{
    public sealed class DeliveryBackendServer : IDisposable
    {
        private static readonly string[] FinalStates = { "created_verified", "manual_review", "rejected_final" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly byte[] secret;
        private readonly object sync = new object();
        private readonly Action<string> print;

        public DeliveryBackendServer(int port, string apiKey, string secret, Action<string> print = null)
        {
            this.apiKey = apiKey;
            this.secret = Encoding.UTF8.GetBytes(secret);
            this.print = print ?? (line => { });
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public sealed class QueuedOrder
        {
            public JObject Order;
            public string Scope;
            public string ClaimToken;
            public DateTime LeaseUntil;
            public readonly List<JObject> Events = new List<JObject>();
            public string LastState { get { return Events.Count == 0 ? null : (string)Events.Last()["state"]; } }
        }

        public sealed class QueuedCancellation
        {
            public Guid OrderId;
            public string Reason, Comment, ClaimToken;
            public DateTime LeaseUntil;
            public JObject Result;
        }

        public readonly List<QueuedOrder> Orders = new List<QueuedOrder>();
        public readonly List<QueuedCancellation> Cancellations = new List<QueuedCancellation>();
        public readonly List<JObject> DeliveryStatuses = new List<JObject>();
        public readonly List<JObject> StreetSnapshots = new List<JObject>();

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public QueuedOrder Queue(string orderJson, string scope = null)
        {
            var order = new QueuedOrder { Order = JObject.Parse(orderJson), Scope = scope };
            lock (sync) Orders.Add(order);
            return order;
        }

        public QueuedCancellation QueueCancellation(Guid backendOrderId, string reason, string comment)
        {
            lock (sync)
            {
                if (!Orders.Any(o => (Guid)o.Order["id"] == backendOrderId)) throw new ArgumentException("unknown backend order " + backendOrderId);
                var cancellation = new QueuedCancellation { OrderId = backendOrderId, Reason = reason, Comment = comment };
                Cancellations.Add(cancellation);
                return cancellation;
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception e)
                {
                    print("error " + e.Message);
                    Respond(context, 500, new JObject { ["error"] = e.Message });
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath;
            print(request.HttpMethod + " " + path + " " + body);
            if (!SignatureValid(request, path, body))
            {
                print("  -> 401 bad signature");
                Respond(context, 401, new JObject { ["error"] = "unauthorized" });
                return;
            }
            var json = body.Length == 0 ? new JObject() : JObject.Parse(body);
            var parts = path.Trim('/').Split('/');
            lock (sync)
            {
                if (request.HttpMethod == "POST" && path == "/v1/plugin/claims") Claim(context, json);
                else if (request.HttpMethod == "POST" && path == "/v1/plugin/cancellations/claim") ClaimCancellation(context);
                else if (request.HttpMethod == "PUT" && path == "/v1/plugin/streets")
                {
                    StreetSnapshots.Add(json);
                    print("  -> streets snapshot of " + ((JArray)json["streets"]).Count + " at " + json["snapshotAt"]);
                    Respond(context, 200, new JObject { ["ok"] = true });
                }
                else if (request.HttpMethod == "POST" && parts.Length == 5 && parts[2] == "orders") OrderReport(context, parts, json);
                else Respond(context, 404, null);
            }
        }

        private void Claim(HttpListenerContext context, JObject json)
        {
            var scope = (string)json["terminalGroupId"];
            var order = Orders.FirstOrDefault(o => (o.Scope == null || o.Scope == scope) && o.Events.Count == 0 && o.LeaseUntil < DateTime.UtcNow);
            if (order == null) { Respond(context, 204, null); return; }
            order.ClaimToken = Guid.NewGuid().ToString("N");
            order.LeaseUntil = DateTime.UtcNow.AddSeconds((int?)json["leaseSeconds"] ?? 60);
            print("  -> claimed order " + order.Order["id"]);
            Respond(context, 200, new JObject { ["order"] = order.Order, ["claimToken"] = order.ClaimToken, ["leaseUntil"] = order.LeaseUntil });
        }

        private void ClaimCancellation(HttpListenerContext context)
        {
            var cancellation = Cancellations.FirstOrDefault(c => c.Result == null && c.LeaseUntil < DateTime.UtcNow);
            if (cancellation == null) { Respond(context, 204, null); return; }
            var order = Orders.First(o => (Guid)o.Order["id"] == cancellation.OrderId).Order;
            cancellation.ClaimToken = Guid.NewGuid().ToString("N");
            cancellation.LeaseUntil = DateTime.UtcNow.AddSeconds(60);
            print("  -> cancellation claimed for order " + cancellation.OrderId);
            Respond(context, 200, new JObject
            {
                ["orderId"] = cancellation.OrderId, ["iikoOrderId"] = order["iikoOrderId"], ["iikoDeliveryId"] = order["iikoDeliveryId"],
                ["reason"] = cancellation.Reason, ["comment"] = cancellation.Comment,
                ["claimToken"] = cancellation.ClaimToken, ["leaseUntil"] = cancellation.LeaseUntil
            });
        }

        private void OrderReport(HttpListenerContext context, string[] parts, JObject json)
        {
            Guid id;
            var order = Guid.TryParse(parts[3], out id) ? Orders.FirstOrDefault(o => (Guid)o.Order["id"] == id) : null;
            if (order == null) { Respond(context, 404, new JObject { ["error"] = "order_not_found" }); return; }
            switch (parts[4])
            {
                case "events":
                case "reconciliation":
                    if (order.Events.Any(e => (string)e["eventId"] == (string)json["eventId"])) break;
                    if ((string)json["claimToken"] != order.ClaimToken
                        || (FinalStates.Contains(order.LastState) && order.LastState != (string)json["state"]))
                    {
                        print("  -> 409 " + json["state"] + " after " + order.LastState);
                        Respond(context, 409, new JObject { ["error"] = "state_conflict" });
                        return;
                    }
                    order.Events.Add(json);
                    print("  -> order " + id + " " + parts[4] + " " + json["state"] + " " + json["detailCode"]);
                    break;
                case "cancellation":
                    var cancellation = Cancellations.LastOrDefault(c => c.OrderId == id && c.ClaimToken == (string)json["claimToken"]);
                    if (cancellation == null) { Respond(context, 409, new JObject { ["error"] = "claim_token_mismatch" }); return; }
                    cancellation.Result = json;
                    print("  -> order " + id + " cancellation " + json["result"] + " " + json["detailCode"]);
                    break;
                case "delivery-status":
                    DeliveryStatuses.Add(new JObject { ["orderId"] = id, ["status"] = json["status"], ["occurredAt"] = json["occurredAt"], ["eventId"] = json["eventId"] });
                    print("  -> order " + id + " delivery status " + json["status"]);
                    break;
                default: Respond(context, 404, null); return;
            }
            Respond(context, 200, new JObject { ["ok"] = true });
        }

        private bool SignatureValid(HttpListenerRequest request, string path, string body)
        {
            if (request.Headers["X-API-Key"] != apiKey) return false;
            string canonical = request.Headers["X-Timestamp"] + "\n" + request.Headers["X-Request-ID"] + "\n"
                + request.HttpMethod.ToUpperInvariant() + "\n" + path + "\n" + Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body)));
            using (var hmac = new HMACSHA256(secret))
                return string.Equals(Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))), request.Headers["X-Signature"], StringComparison.Ordinal);
        }

        private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant(); }

        private static void Respond(HttpListenerContext context, int status, JObject json)
        {
            context.Response.StatusCode = status;
            if (json != null)
            {
                var bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        public string Report()
        {
            var b = new StringBuilder();
            lock (sync)
            {
                foreach (var o in Orders)
                    b.AppendLine("order " + o.Order["id"] + " iiko " + o.Order["iikoOrderId"] + ": "
                        + (o.Events.Count == 0 ? "queued" : string.Join(" > ", o.Events.Select(e => e["state"] + "(" + e["detailCode"] + ")"))));
                foreach (var c in Cancellations)
                    b.AppendLine("cancellation " + c.OrderId + ": " + (c.Result == null ? "queued" : c.Result["result"] + " " + c.Result["detailCode"]));
                foreach (var s in DeliveryStatuses) b.AppendLine("delivery status " + s["orderId"] + ": " + s["status"]);
                foreach (var s in StreetSnapshots) b.AppendLine("streets at " + s["snapshotAt"] + ": " + ((JArray)s["streets"]).Count);
            }
            return b.ToString();
        }

        public void Dispose() { listener.Close(); }
    }
}
