using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EldaNix.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace EldaNix
{
    /// <summary>
    /// The TelmedexCard loyalty plug-in iikoFront instantiates: loads telmedex-loyalty-config.json, registers the
    /// TelmedexCard payment system, settles bonus holds when orders close or are deleted, and retries the
    /// pending journal at start.
    /// </summary>
    public sealed class EldaNix : IFrontPlugin
    {
        private const string Confirm = "confirm";
        private const string Cancel = "cancel";
        private readonly ConcurrentDictionary<Guid, OrderLoyaltyState> _orders = new ConcurrentDictionary<Guid, OrderLoyaltyState>();
        private readonly PendingTransactionStore _pending;
        private readonly TelmedexPaymentProcessor _processor;
        private readonly IDisposable _paymentSystem;
        private readonly IDisposable _orderChanges;

        public EldaNix()
        {
            Config = PluginConfig.Load();
            Engine = new EngineClient(Config);
            _pending = new PendingTransactionStore();
            _processor = new TelmedexPaymentProcessor(this);
            _paymentSystem = PluginContext.Operations.RegisterPaymentSystem(_processor);
            _orderChanges = PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged);
            RetryPending();
            PluginContext.Log.Info("EldaNix: started, mode=" + (Config.IsShadowMode ? "shadow" : "live"));
        }

        internal PluginConfig Config { get; }
        internal EngineClient Engine { get; }

        private OrderLoyaltyState State(Guid orderId) => _orders.GetOrAdd(orderId, _ => new OrderLoyaltyState());

        internal GuestIdentifier GetGuest(Guid orderId)
        {
            OrderLoyaltyState state;
            if (!_orders.TryGetValue(orderId, out state)) return null;
            lock (state.Sync) return state.Guest;
        }

        /// <summary>Asks the cashier for the guest's phone or loyalty card and binds the guest to the order.</summary>
        internal GuestIdentifier PromptForGuest(Guid orderId, IViewManager viewManager)
        {
            var input = viewManager.ShowInputDialog("TelmedexCard: телефон или карта гостя")?.Trim();
            if (string.IsNullOrEmpty(input)) return null;
            GuestIdentifier guest;
            string source;
            string phone;
            if (Config.LoyaltyCardPrefixes.Any(prefix => input.StartsWith(prefix, StringComparison.Ordinal)))
            {
                guest = new GuestIdentifier { CardTrack = input };
                source = GuestSources.ButtonCard;
            }
            else if (ShadowAutoGuestSelector.TryNormalizeRussianMobile(input, out phone))
            {
                guest = new GuestIdentifier { Phone = phone };
                source = GuestSources.ButtonPhone;
            }
            else
            {
                PluginContext.Log.Warn("EldaNix: guest input is neither a loyalty card nor a mobile phone");
                return null;
            }
            var state = State(orderId);
            lock (state.Sync) state.ReplaceGuest(guest, state.IikoCustomerId, source);
            PluginContext.Log.Info("EldaNix: guest " + (guest.Phone != null ? guest.MaskedPhone : "card") + " bound to order " + orderId);
            return guest;
        }

        internal string FingerprintGuest(GuestIdentifier guest)
        {
            if (guest == null || guest.IsAnonymous) return null;
            var identity = !string.IsNullOrEmpty(guest.Phone) ? "phone:" + guest.Phone
                : !string.IsNullOrEmpty(guest.CardTrack) ? "card:" + guest.CardTrack : "id:" + guest.Id;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>Sends the order to the engine's calculate and keeps the answer as the order's last calculation.</summary>
        internal CalculateResponse Calculate(IOrder order, bool applyDiscount)
        {
            var state = State(order.Id);
            CalculateRequest request;
            lock (state.Sync)
                request = new CalculateRequest
                {
                    OrganizationId = Config.OrganizationId,
                    CorrelationId = Config.IsShadowMode ? order.Id.ToString("D") : null,
                    Guest = state.Guest,
                    Order = Snapshot(order),
                    Coupon = state.CouponCode
                };
            var response = Engine.Calculate(request).GetAwaiter().GetResult();
            lock (state.Sync) state.LastCalculation = response;
            return response;
        }

        internal static OrderSnapshot Snapshot(IOrder order)
        {
            return new OrderSnapshot
            {
                Items = order.Items.Select(item => new OrderItemSnapshot
                {
                    ProductId = item.Product.Id.ToString("D"),
                    Price = Money.ToKopecks(item.Price),
                    Amount = (int)Math.Round(item.Amount, MidpointRounding.AwayFromZero),
                    Modifiers = item.Modifiers.Select(m => m.Product.Id.ToString("D")).ToArray()
                }).ToArray(),
                Payments = order.Payments
                    .Where(p => p.Type != null && p.Type.PaymentSystemKey == "telmedex-loyal")
                    .Select(p => new PaymentSnapshot { Type = "LOYALTY_WALLET", Sum = Money.ToKopecks(p.Sum) }).ToArray()
            };
        }

        internal AvailablePayment SelectBonusPayment(CalculateResponse calculation)
        {
            if (calculation == null || calculation.Engine?.Degraded == true || calculation.AvailablePayments == null) return null;
            return calculation.AvailablePayments.FirstOrDefault(x => x != null && x.MaxSum > 0
                && string.Equals(x.Type, "BONUS", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.WalletId));
        }

        internal void RecordHold(Guid orderId, string transactionId, string sourceRefId, long heldSum)
        {
            _pending.Put(new PendingTransaction { OrderId = orderId, TransactionId = transactionId, SourceRefId = sourceRefId, HeldSum = heldSum });
        }

        /// <summary>Cancels the hold at the engine; when that fails, the journal keeps "cancel" to retry.</summary>
        internal bool CancelHoldNow(PaymentRollbackData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.TransactionId)) return true;
            var response = Engine.Cancel(new CancelRequest { TransactionId = data.TransactionId, SourceRefId = data.SourceRefId }).GetAwaiter().GetResult();
            if (response != null && response.Ok)
            {
                _pending.Remove(data.TransactionId);
                PluginContext.Log.Info("EldaNix: bonus hold " + data.TransactionId + " cancelled");
                return true;
            }
            try
            {
                _pending.Put(new PendingTransaction { OrderId = data.OrderId, TransactionId = data.TransactionId, SourceRefId = data.SourceRefId, HeldSum = data.HeldSum, DesiredAction = Cancel });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("EldaNix: cannot keep bonus hold " + data.TransactionId + " for a retry: " + ex.Message);
            }
            return false;
        }

        internal bool RefundNow(PaymentRollbackData data)
        {
            var response = Engine.Refund(new RefundRequest { TransactionId = data.TransactionId, SourceRefId = data.SourceRefId }).GetAwaiter().GetResult();
            if (response == null || !response.Ok) return false;
            _pending.Remove(data.TransactionId);
            PluginContext.Log.Info("EldaNix: bonus payment " + data.TransactionId + " refunded");
            return true;
        }

        private void OnOrderChanged(IOrder order)
        {
            try
            {
                if (order.Status == OrderStatus.Closed) Settle(order.Id, Confirm);
                else if (order.Status == OrderStatus.Deleted) Settle(order.Id, Cancel);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("EldaNix: order " + order.Id + " settlement failed: " + ex.Message);
            }
        }

        private void Settle(Guid orderId, string action)
        {
            if (_pending.GetForOrder(orderId).Length == 0) return;
            _pending.SetDesiredActionForOrder(orderId, action);
            foreach (var entry in _pending.GetForOrder(orderId)) Apply(entry);
        }

        private void RetryPending()
        {
            foreach (var entry in _pending.Snapshot().Where(x => x.DesiredAction != null)) Apply(entry);
        }

        private void Apply(PendingTransaction entry)
        {
            bool ok = entry.DesiredAction == Confirm
                ? Engine.Confirm(new ConfirmRequest { TransactionId = entry.TransactionId, SourceRefId = entry.SourceRefId }).GetAwaiter().GetResult()?.Ok == true
                : Engine.Cancel(new CancelRequest { TransactionId = entry.TransactionId, SourceRefId = entry.SourceRefId }).GetAwaiter().GetResult()?.Ok == true;
            if (ok) _pending.Remove(entry.TransactionId);
            PluginContext.Log.Info("EldaNix: bonus hold " + entry.TransactionId + " " + entry.DesiredAction + (ok ? " done" : " failed; kept for a retry"));
        }

        public void Dispose()
        {
            _orderChanges.Dispose();
            _paymentSystem.Dispose();
            _processor.Dispose();
            Engine.Dispose();
            PluginContext.Log.Info("EldaNix: stopped");
        }
    }
}
