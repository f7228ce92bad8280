// LoyaltyEngine: replacement of the Telmedex loyalty engine that 004 EngineClient calls. Listens on 127.0.0.1,
// checks X-Telmedex-Key and X-Telmedex-Signature as HmacSigner computes them, and answers every endpoint
// EngineClient calls by computing from its data (guests, wallets, coupons, rates) held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoyaltyEngine
{
    public sealed class EngineData
    {
        public int DiscountPercent { get; set; }
        public int AccrualPercent { get; set; }
        public List<Guest> Guests { get; set; } = new List<Guest>();
        public List<Coupon> Coupons { get; set; } = new List<Coupon>();
    }

    public sealed class Guest
    {
        public string Id { get; set; }
        public string Phone { get; set; }
        public string CardTrack { get; set; }
        public string WalletId { get; set; }
        public long Balance { get; set; }
    }

    public sealed class Coupon
    {
        public string Code { get; set; }
        public long Discount { get; set; }
        public string State { get; set; } = "free";
    }

    public sealed class Operation
    {
        public string Id, Kind, SourceRefId, State, GuestId, Code, RequestHash;
        public long Sum;
    }

    public sealed class LoyaltyEngineServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string keyId;
        private readonly byte[] secret;
        private readonly object sync = new object();
        private readonly Action<string> print;
        public readonly EngineData Data;
        public readonly List<Operation> Operations = new List<Operation>();

        public LoyaltyEngineServer(int port, string keyId, string secret, EngineData data, Action<string> print = null)
        {
            this.keyId = keyId;
            this.secret = Encoding.UTF8.GetBytes(secret);
            Data = data;
            this.print = print ?? (line => { });
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static EngineData LoadData(string path) { return JsonConvert.DeserializeObject<EngineData>(File.ReadAllText(path)); }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Guest GuestById(string id) { lock (sync) return Data.Guests.FirstOrDefault(g => g.Id == id); }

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
            print(request.HttpMethod + " " + request.Url.PathAndQuery + " " + body);
            if (!SignatureValid(request, body))
            {
                print("  -> 401 bad signature");
                Respond(context, 401, new JObject { ["error"] = "unauthorized" });
                return;
            }
            var json = body.Length == 0 ? new JObject() : JObject.Parse(body);
            int status = 200;
            JObject answer;
            lock (sync)
            {
                switch (path)
                {
                    case "/api/v1/loyalty/calculate": answer = Calculate(json); break;
                    case "/api/v1/loyalty/hold": answer = Hold(json, ref status); break;
                    case "/api/v1/loyalty/confirm": answer = Move(json, "hold", "held", "confirmed", 0, ref status); break;
                    case "/api/v1/loyalty/cancel": answer = Move(json, "hold", "held", "cancelled", 1, ref status); break;
                    case "/api/v1/loyalty/refund": answer = Move(json, "hold", "confirmed", "refunded", 1, ref status); break;
                    case "/api/v1/loyalty/accrue": answer = Accrue(json, Hash(body), ref status); break;
                    case "/api/v1/loyalty/operations/accrual/status": answer = AccrualStatus(request.QueryString, ref status); break;
                    case "/api/v1/loyalty/coupon/hold": answer = CouponHold(json, ref status); break;
                    case "/api/v1/loyalty/coupon/confirm": answer = CouponMove(json, "couponHoldId", "held", "redeemed", ref status); break;
                    case "/api/v1/loyalty/coupon/cancel": answer = CouponMove(json, "couponHoldId", "held", "free", ref status); break;
                    case "/api/v1/loyalty/coupon/redeem/cancel": answer = CouponMove(json, "couponRedemptionId", "redeemed", "free", ref status); break;
                    case "/api/v1/loyalty/guest/resolve": answer = Resolve(json, ref status); break;
                    default: status = 404; answer = new JObject { ["error"] = "not found" }; break;
                }
            }
            print("  -> " + status + " " + answer.ToString(Formatting.None));
            Respond(context, status, answer);
        }

        private Guest Find(JToken guest)
        {
            if (guest == null || guest.Type != JTokenType.Object) return null;
            string phone = (string)guest["phone"], card = (string)guest["cardTrack"], id = (string)guest["id"];
            return Data.Guests.FirstOrDefault(g => (phone != null && g.Phone == phone) || (card != null && g.CardTrack == card) || (id != null && g.Id == id));
        }

        private static long Total(JToken order)
        {
            return order?["items"] == null ? 0 : order["items"].Sum(i => (long)i["price"] * (long)i["amount"]);
        }

        private JObject Calculate(JObject json)
        {
            var guest = Find(json["guest"]);
            long total = Total(json["order"]);
            var results = new JArray();
            var discounts = new JArray();
            if (guest != null && Data.DiscountPercent > 0)
            {
                long sum = total * Data.DiscountPercent / 100;
                results.Add(new JObject { ["programId"] = "discount", ["name"] = Data.DiscountPercent + "% по карте", ["discountSum"] = sum, ["marginalSum"] = 0 });
                discounts.Add(new JObject { ["code"] = Data.DiscountPercent + "% от суммы заказа", ["sum"] = sum, ["scope"] = "order" });
            }
            var coupon = Data.Coupons.FirstOrDefault(c => c.Code == (string)json["coupon"] && c.State != "redeemed");
            if (coupon != null)
                discounts.Add(new JObject { ["code"] = "Купон " + coupon.Code, ["sum"] = Math.Min(coupon.Discount, total), ["scope"] = "coupon" });
            var payments = new JArray();
            if (guest != null && guest.Balance > 0)
                payments.Add(new JObject { ["type"] = "BONUS", ["maxSum"] = guest.Balance, ["walletId"] = guest.WalletId, ["comment"] = "Бонусы" });
            return new JObject
            {
                ["loyaltyProgramResults"] = results, ["availablePayments"] = payments, ["freeProducts"] = new JArray(),
                ["discounts"] = discounts, ["engine"] = new JObject { ["tookMs"] = 0, ["rulesVersion"] = 1, ["degraded"] = false }
            };
        }

        private JObject Hold(JObject json, ref int status)
        {
            var existing = Operations.FirstOrDefault(o => o.Kind == "hold" && o.SourceRefId == (string)json["sourceRefId"]);
            var guest = Find(json["guest"]);
            if (existing == null)
            {
                if (guest == null || guest.WalletId != (string)json["walletId"]) { status = 404; return new JObject { ["error"] = "wallet not found" }; }
                long sum = Math.Min((long)json["sum"], guest.Balance);
                if (sum <= 0) { status = 422; return new JObject { ["error"] = "insufficient balance" }; }
                guest.Balance -= sum;
                existing = new Operation { Id = Guid.NewGuid().ToString("D"), Kind = "hold", SourceRefId = (string)json["sourceRefId"], State = "held", GuestId = guest.Id, Sum = sum };
                Operations.Add(existing);
            }
            return new JObject { ["transactionId"] = existing.Id, ["heldSum"] = existing.Sum, ["walletBalanceAfter"] = GuestById(existing.GuestId).Balance };
        }

        // Moves a bonus transaction between states; sign 1 gives the held sum back to the wallet.
        private JObject Move(JObject json, string kind, string from, string to, int sign, ref int status)
        {
            var operation = Operations.FirstOrDefault(o => o.Kind == kind && o.Id == (string)json["transactionId"]);
            if (operation == null) { status = 404; return new JObject { ["error"] = "transaction not found" }; }
            if (operation.State == to) return new JObject { ["ok"] = true };
            if (operation.State != from) { status = 409; return new JObject { ["error"] = "transaction is " + operation.State }; }
            operation.State = to;
            GuestById(operation.GuestId).Balance += sign * operation.Sum;
            return new JObject { ["ok"] = true };
        }

        private JObject Accrue(JObject json, string requestHash, ref int status)
        {
            var existing = Operations.FirstOrDefault(o => o.Kind == "accrual" && o.SourceRefId == (string)json["sourceRefId"]);
            bool repeat = existing != null;
            if (existing == null)
            {
                var guest = Find(json["guest"]);
                if (guest == null) { status = 404; return new JObject { ["error"] = "guest not found" }; }
                long paidWithBonus = json["order"]?["payments"]?.Where(p => (string)p["type"] == "LOYALTY_WALLET").Sum(p => (long)p["sum"]) ?? 0;
                long sum = Math.Max(0, Total(json["order"]) - paidWithBonus) * Data.AccrualPercent / 100;
                guest.Balance += sum;
                existing = new Operation { Id = Guid.NewGuid().ToString("D"), Kind = "accrual", SourceRefId = (string)json["sourceRefId"], State = "completed", GuestId = guest.Id, Sum = sum, RequestHash = requestHash };
                Operations.Add(existing);
            }
            return new JObject
            {
                ["transactionId"] = existing.Id, ["programId"] = "accrual", ["accruedSum"] = existing.Sum,
                ["walletBalanceAfter"] = GuestById(existing.GuestId).Balance, ["alreadyExisted"] = repeat
            };
        }

        private JObject AccrualStatus(System.Collections.Specialized.NameValueCollection query, ref int status)
        {
            var existing = Operations.FirstOrDefault(o => o.Kind == "accrual" && o.SourceRefId == query["sourceRefId"]);
            if (existing == null) return new JObject { ["state"] = "not_found" };
            if (existing.RequestHash != query["requestHash"]) { status = 409; return new JObject { ["error"] = "request hash mismatch" }; }
            return new JObject { ["state"] = existing.State, ["transactionId"] = existing.Id, ["programId"] = "accrual", ["amount"] = existing.Sum, ["requestHash"] = existing.RequestHash };
        }

        private JObject CouponHold(JObject json, ref int status)
        {
            var existing = Operations.FirstOrDefault(o => o.Kind == "coupon" && o.SourceRefId == (string)json["sourceRefId"] && o.Code == (string)json["code"] && o.State == "held");
            bool repeat = existing != null;
            if (existing == null)
            {
                var coupon = Data.Coupons.FirstOrDefault(c => c.Code == (string)json["code"]);
                if (coupon == null || coupon.State != "free") { status = 422; return new JObject { ["error"] = coupon == null ? "unknown coupon" : "coupon already used" }; }
                coupon.State = "held";
                existing = new Operation { Id = Guid.NewGuid().ToString("D"), Kind = "coupon", SourceRefId = (string)json["sourceRefId"], State = "held", Code = coupon.Code, Sum = Math.Min(coupon.Discount, (long)json["orderTotal"]) };
                Operations.Add(existing);
            }
            return new JObject { ["couponHoldId"] = existing.Id, ["discountSum"] = existing.Sum, ["expiresAt"] = DateTime.UtcNow.AddMinutes(30).ToString("o"), ["alreadyExisted"] = repeat };
        }

        private JObject CouponMove(JObject json, string idField, string from, string to, ref int status)
        {
            var operation = Operations.FirstOrDefault(o => o.Kind == "coupon" && o.Id == (string)json[idField]);
            var coupon = operation == null ? null : Data.Coupons.First(c => c.Code == operation.Code);
            string target = to == "free" ? (from == "held" ? "released" : "reversed") : to;
            bool repeat = operation != null && operation.State == target;
            if (operation == null || (!repeat && operation.State != from)) { status = 409; return new JObject { ["error"] = operation == null ? "unknown coupon operation" : "coupon operation is " + operation.State }; }
            if (!repeat)
            {
                operation.State = target;
                coupon.State = to;
            }
            if (target == "redeemed") return new JObject { ["couponRedemptionId"] = operation.Id, ["discountSum"] = operation.Sum, ["alreadyExisted"] = repeat };
            if (target == "reversed") return new JObject { ["couponRedemptionId"] = operation.Id, ["reversedAmount"] = operation.Sum, ["alreadyExisted"] = repeat };
            return new JObject { ["ok"] = true };
        }

        private JObject Resolve(JObject json, ref int status)
        {
            string phone = (string)json["phone"];
            var guest = Data.Guests.FirstOrDefault(g => g.Phone == phone);
            string state = "found";
            if (guest == null)
            {
                if (!(bool)(json["createIfMissing"] ?? false) || string.IsNullOrWhiteSpace(phone)) { status = 404; return new JObject { ["error"] = "guest not found" }; }
                guest = new Guest { Id = "guest-" + Guid.NewGuid().ToString("N").Substring(0, 8), Phone = phone, WalletId = "wallet-" + Guid.NewGuid().ToString("N").Substring(0, 8) };
                Data.Guests.Add(guest);
                state = "created";
                status = 201;
            }
            return new JObject { ["guestId"] = guest.Id, ["status"] = state, ["hasBonusWallet"] = guest.WalletId != null, ["bonusBalance"] = guest.Balance };
        }

        private bool SignatureValid(HttpListenerRequest request, string body)
        {
            if (request.Headers["X-Telmedex-Key"] != keyId) return false;
            using (var hmac = new HMACSHA256(secret))
            {
                var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(request.Headers["X-Telmedex-Timestamp"] + "." + body));
                return string.Equals("sha256=" + Hex(mac), request.Headers["X-Telmedex-Signature"], StringComparison.Ordinal);
            }
        }

        private static string Hash(string body) { return Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body))); }
        private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", string.Empty).ToLowerInvariant(); }

        private static void Respond(HttpListenerContext context, int status, JObject json)
        {
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public string Report()
        {
            lock (sync)
                return string.Concat(Data.Guests.Select(g => "guest " + g.Id + " " + g.Phone + " balance " + g.Balance + "\n"))
                    + string.Concat(Data.Coupons.Select(c => "coupon " + c.Code + " " + c.State + "\n"))
                    + string.Concat(Operations.Select(o => o.Kind + " " + o.Id + " " + o.State + " sum " + o.Sum + " ref " + o.SourceRefId + "\n"));
        }

        public void Dispose() { listener.Close(); }
    }
}
