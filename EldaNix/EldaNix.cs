/*
 * Connects iikoFront to an external loyalty engine. The constructor loads the config, creates the
 * engine client and three journals (bonus holds, coupon holds and redemptions, accruals), and
 * registers the payment processor and a coupon button. It then subscribes to order changes,
 * barcode scans and card slides, restores persisted QR guests, and retries journal entries. Each
 * order's state is an OrderLoyaltyState kept in a concurrent dictionary and guarded by its own
 * Sync lock; guests bound from the dialog, a QR, a card track or the iiko customer feed every
 * engine request. Order status drives settlement: Closed confirms bonus holds and coupons and
 * accrues, Deleted cancels them, and a storned past order reverses its redeemed coupon. Engine
 * calls block on their tasks, and failed outcomes stay journaled for the next start.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EldaNix.Models;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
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
        /// <summary>
        /// Stored as DesiredAction in the bonus and coupon journals; Apply and ApplyCoupon compare
        /// against Confirm exactly, so anything else is treated as a cancel.
        /// </summary>
        private const string Confirm = "confirm";
        private const string Cancel = "cancel";
        /// <summary>
        /// Key under which PersistGuest writes and RestoreGuests reads the QR guest in the order's
        /// external data.
        /// </summary>
        private const string GuestDataKey = "telmedex.guest";
        /// <summary>
        /// Per-order loyalty state, created on first use by State(); every read or write of its
        /// members goes through that state's Sync lock.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OrderLoyaltyState> _orders = new ConcurrentDictionary<Guid, OrderLoyaltyState>();
        /// <summary>
        /// Journal of bonus-payment holds; entries leave it only when the engine confirms, cancels
        /// or refunds them successfully.
        /// </summary>
        private readonly PendingTransactionStore _pending;
        /// <summary>
        /// Journal of coupon holds and redemptions, keyed by order; its State is "held" or
        /// "redeemed".
        /// </summary>
        private readonly PendingCouponStore _coupons;
        /// <summary>
        /// Journal of closed-order accruals that are not yet known to be settled at the engine.
        /// </summary>
        private readonly PendingAccrualStore _accruals;
        private readonly ShadowObservationLog _shadowLog = new ShadowObservationLog();
        /// <summary>
        /// OnOrderClosed runs only when TryEnter returns true for the order id.
        /// </summary>
        private readonly ClosedOrderGate _closedOrders = new ClosedOrderGate();
        /// <summary>
        /// Each subscription and registration handle below is released in Dispose.
        /// </summary>
        private readonly IDisposable _couponButton;
        private readonly TelmedexPaymentProcessor _processor;
        private readonly IDisposable _paymentSystem;
        private readonly IDisposable _orderChanges;
        private readonly IDisposable _barcodes;
        private readonly IDisposable _cards;

        public EldaNix()
        {
            // Config must come first: the engine client and every handler read it.
            Config = PluginConfig.Load();
            Engine = new EngineClient(Config);
            // The journals exist before the processor is registered, because the processor is
            // given this plug-in and records holds through it.
            _pending = new PendingTransactionStore();
            _coupons = new PendingCouponStore();
            _accruals = new PendingAccrualStore();
            _processor = new TelmedexPaymentProcessor(this);
            _paymentSystem = PluginContext.Operations.RegisterPaymentSystem(_processor);
            _couponButton = PluginContext.Operations.AddOrderButton("Купон TelmedexCard", EnterCoupon);
            _orderChanges = PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged);
            // Handled is OR-ed only with a true result, so a null (not a guest QR) or false (QR
            // not consumed) leaves the scan for other handlers.
            _barcodes = PluginContext.Notifications.BarcodeScanned.Subscribe(e => e.Handled |= TryBindQr(e.OrderId, e.Data, GuestQrEvents.Barcode) == true);
            _cards = PluginContext.Notifications.CardSlid.Subscribe(OnCardSlid);
            // Startup work runs after the subscriptions are in place: prune shadow files, restore
            // QR guests, then retry journals, with guests restored before any retry.
            _shadowLog.PruneOldFiles();
            RestoreGuests();
            RetryPending();
            PluginContext.Log.Info("EldaNix: started, mode=" + (Config.IsShadowMode ? "shadow" : "live"));
            // Runs last; RunG8 catches its own exceptions, so a G8 failure cannot stop the plug-in
            // from starting.
            RunG8();
        }

        /// <summary>The approved G8 run: the cash-session coordinator when enabled, else the canary on auto-execute.</summary>
        private void RunG8()
        {
            // Nothing runs unless the coordinator is enabled, or the executor is enabled together
            // with auto-execute; e.g. executor on with auto-execute off does nothing. The
            // coordinator wins when both apply.
            if (!Config.G8CoordinatorEnabled && !(Config.G8ExecutorEnabled && Config.G8AutoExecute)) return;
            try
            {
                if (Config.G8CoordinatorEnabled)
                {
                    var result = new G8CashSessionCoordinator(Config, Engine).RunOnce();
                    PluginContext.Log.Info("EldaNix: G8 coordinator " + result.State + " (" + result.Detail + ")");
                }
                else new G8Executor(Config, Engine).RunOnce();
            }
            catch (Exception ex)
            {
                // Only the message is logged; the constructor still completes.
                PluginContext.Log.Error("EldaNix: G8 run stopped: " + ex.Message);
            }
        }

        internal PluginConfig Config { get; }
        internal EngineClient Engine { get; }

        /// <summary>
        /// GetOrAdd always yields the single stored state for the id, even if two threads race to
        /// create it.
        /// </summary>
        private OrderLoyaltyState State(Guid orderId) => _orders.GetOrAdd(orderId, _ => new OrderLoyaltyState());

        /// <summary>
        /// Unlike State(), this never creates state: an order the plug-in has not seen yields null.
        /// </summary>
        internal GuestIdentifier GetGuest(Guid orderId)
        {
            OrderLoyaltyState state;
            if (!_orders.TryGetValue(orderId, out state)) return null;
            lock (state.Sync) return state.Guest;
        }

        /// <summary>Asks the cashier for the guest's phone or loyalty card and binds the guest to the order.</summary>
        internal GuestIdentifier PromptForGuest(Guid orderId, IViewManager viewManager)
        {
            // A null dialog result and blank input both end here without touching the order.
            var input = viewManager.ShowInputDialog("TelmedexCard: телефон или карта гостя")?.Trim();
            if (string.IsNullOrEmpty(input)) return null;
            // A QR prefix is tried first; when it matches, the result is whatever guest the order
            // now holds, which may be an earlier guest or null if the QR carried no valid phone.
            if (TryBindQr(orderId, input, GuestQrEvents.Dialog).HasValue) return GetGuest(orderId);
            GuestIdentifier guest;
            string source;
            string phone;
            // Card prefixes are checked before phone parsing, so input starting with a configured
            // prefix is a card even if it also parses as a phone.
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
            // ReplaceGuest keeps the order's current iiko customer id and records which input
            // bound the guest.
            lock (state.Sync) state.ReplaceGuest(guest, state.IikoCustomerId, source);
            // Only the masked phone or the word "card" reaches the log.
            PluginContext.Log.Info("EldaNix: guest " + (guest.Phone != null ? guest.MaskedPhone : "card") + " bound to order " + orderId);
            return guest;
        }

        /// <summary>
        /// Hashes phone, else card track, else id, with a kind prefix such as "phone:" so equal
        /// values of different kinds differ; SHA-256 of the UTF-8 text as 64 lowercase hex
        /// characters ("AB-CD-…" becomes "abcd…"). Null for no guest or an anonymous one.
        /// </summary>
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
            // Guest and coupon are read under the lock so the request sees one consistent pair;
            // the blocking engine call below runs outside the lock.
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
            // A null response is stored too, replacing any earlier calculation; Observe then
            // recalculates at close.
            lock (state.Sync) state.LastCalculation = response;
            // Shadow mode never changes the order; live mode needs both the caller's request and a
            // response.
            if (applyDiscount && !Config.IsShadowMode && response != null) ApplyDiscount(order, response);
            return response;
        }

        /// <summary>Live mode: the engine's discount goes on the order with the configured discount type.</summary>
        private void ApplyDiscount(IOrder order, CalculateResponse response)
        {
            var operations = PluginContext.Operations;
            // The configured discount type id is looked up on the terminal; a missing id and an
            // unknown type both skip the discount.
            var type = Config.DiscountTypeGuid.HasValue ? operations.TryGetDiscountTypeById(Config.DiscountTypeGuid.Value) : null;
            if (type == null)
            {
                PluginContext.Log.Warn("EldaNix: live discount not applied: discountTypeId is missing or unknown");
                return;
            }
            // Null discount lines are skipped: lines of 15000 and 2500 plus a null give 17500,
            // which Money.ToRoubles converts for SetOrderDiscount.
            long sum = (response.Discounts ?? new DiscountResult[0]).Where(x => x != null).Sum(x => x.Sum);
            operations.SetOrderDiscount(order, type, Money.ToRoubles(sum), operations.GetDefaultCredentials());
            PluginContext.Log.Info("EldaNix: live discount " + Money.Format(sum) + " applied to order " + order.Id);
        }

        /// <summary>
        /// Prices go to kopecks and amounts are rounded away from zero to whole units, so 2.5
        /// becomes 3 and 0.4 becomes 0. Modifiers carry only product ids.
        /// </summary>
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
            // No bonus payment is offered for a missing or degraded calculation or one without
            // available payments.
            if (calculation == null || calculation.Engine?.Degraded == true || calculation.AvailablePayments == null) return null;
            // The first BONUS entry (case-insensitive) with a positive MaxSum and a wallet id
            // wins; later entries are ignored.
            return calculation.AvailablePayments.FirstOrDefault(x => x != null && x.MaxSum > 0
                && string.Equals(x.Type, "BONUS", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.WalletId));
        }

        internal void RecordHold(Guid orderId, string transactionId, string sourceRefId, long heldSum)
        {
            // The entry has no DesiredAction, so RetryPending skips it until Settle or
            // CancelHoldNow sets one.
            _pending.Put(new PendingTransaction { OrderId = orderId, TransactionId = transactionId, SourceRefId = sourceRefId, HeldSum = heldSum });
        }

        /// <summary>Cancels the hold at the engine; when that fails, the journal keeps "cancel" to retry.</summary>
        internal bool CancelHoldNow(PaymentRollbackData data)
        {
            // Without a transaction id there is no hold to cancel, which counts as success.
            if (data == null || string.IsNullOrWhiteSpace(data.TransactionId)) return true;
            var response = Engine.Cancel(new CancelRequest { TransactionId = data.TransactionId, SourceRefId = data.SourceRefId }).GetAwaiter().GetResult();
            if (response != null && response.Ok)
            {
                _pending.Remove(data.TransactionId);
                PluginContext.Log.Info("EldaNix: bonus hold " + data.TransactionId + " cancelled");
                return true;
            }
            // On failure the entry is rewritten with Cancel so RetryPending retries it at the next
            // start; a journal write error is only logged, and the result is false either way.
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
            // Unlike CancelHoldNow, a failed refund leaves the journal unchanged and only reports
            // false.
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
                // New and Bill orders may take their guest from the iiko customer; Closed confirms
                // bonus holds before the storno check or first-close handling; Deleted cancels
                // holds and the coupon.
                if (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) SelectIikoCustomer(order);
                else if (order.Status == OrderStatus.Closed)
                {
                    Settle(order.Id, Confirm);
                    // A storned past order reverses its redeemed coupon; otherwise the gate lets
                    // close handling run once for the id.
                    if (PluginContext.Operations.GetPastOrder(order.Id)?.Storned == true) ReverseCoupon(order.Id);
                    else if (_closedOrders.TryEnter(order.Id)) OnOrderClosed(order);
                }
                else if (order.Status == OrderStatus.Deleted)
                {
                    Settle(order.Id, Cancel);
                    SettleCoupon(order.Id, Cancel);
                }
            }
            catch (Exception ex)
            {
                // Each notification's failure is logged with the order id and does not leave this
                // handler.
                PluginContext.Log.Error("EldaNix: order " + order.Id + " settlement failed: " + ex.Message);
            }
        }

        private void Settle(Guid orderId, string action)
        {
            // Orders with no journaled holds return before any journal write.
            if (_pending.GetForOrder(orderId).Length == 0) return;
            _pending.SetDesiredActionForOrder(orderId, action);
            // The entries are read again after the update so each carries the new action; failed
            // ones stay journaled with it.
            foreach (var entry in _pending.GetForOrder(orderId)) Apply(entry);
        }

        private void RetryPending()
        {
            // Only entries whose action was decided are retried; a hold still awaiting its order's
            // close or deletion is left alone.
            foreach (var entry in _pending.Snapshot().Where(x => x.DesiredAction != null)) Apply(entry);
            foreach (var coupon in _coupons.Snapshot().Where(x => x.DesiredAction != null))
            {
                // A held coupon is confirmed or cancelled per its action; any other state (a
                // redemption marked for reversal) is reversed.
                if (coupon.State == "held") ApplyCoupon(coupon);
                else ReverseCoupon(coupon.OrderId);
            }
            // Every journaled accrual is retried, with no action filter.
            foreach (var accrual in _accruals.Snapshot()) SendAccrual(accrual);
        }

        private void OnOrderClosed(IOrder order)
        {
            // The coupon is confirmed before accrual, and the iiko customer is checked again in
            // case one was added only before closing.
            SettleCoupon(order.Id, Confirm);
            SelectIikoCustomer(order);
            var guest = GetGuest(order.Id);
            // Accrual needs a known, non-anonymous guest and at least one item.
            if (guest != null && !guest.IsAnonymous && order.Items.Count > 0)
            {
                var accrual = new PendingAccrual { OrderId = order.Id, Guest = guest, Order = Snapshot(order) };
                // Journaled before sending, so an unanswered or interrupted send is retried at the
                // next start.
                _accruals.Put(accrual);
                SendAccrual(accrual);
            }
            if (Config.IsShadowMode) Observe(order);
        }

        /// <summary>
        /// A guest QR (prefix + phone) from a scanned barcode, a slid card or the dialog binds the guest and asks the
        /// engine to resolve it. Null when the payload is no guest QR; else whether it is consumed.
        /// </summary>
        private bool? TryBindQr(Guid orderId, string payload, string transport)
        {
            var qr = Config.GuestQr;
            // Null tells callers the payload is not a guest QR at all: QR binding disabled, empty
            // prefix, null payload or prefix mismatch.
            if (!qr.IsEnabled || qr.Prefix.Length == 0 || payload == null || !payload.StartsWith(qr.Prefix, StringComparison.Ordinal)) return null;
            string phone;
            bool valid = ShadowAutoGuestSelector.TryNormalizeRussianMobile(payload.Substring(qr.Prefix.Length), out phone);
            // Always consumes even an invalid QR, Auto consumes only a valid one, any other mode
            // never consumes. E.g. Auto with a non-phone after the prefix yields false.
            bool consumed = qr.ConsumeMode == GuestQrConsume.Always || (qr.ConsumeMode == GuestQrConsume.Auto && valid);
            if (!valid)
            {
                PluginContext.Log.Warn("EldaNix: guest QR (" + transport + ") carries no mobile phone; ignored");
                return consumed;
            }
            var state = State(orderId);
            int scan;
            // The scan number from BindScannedGuest is what later lets a newer scan discard an
            // older resolution.
            lock (state.Sync) scan = state.BindScannedGuest(new GuestIdentifier { Phone = phone }, transport, "phone", payload.Length, consumed, DateTime.UtcNow);
            PersistGuest(orderId, state);
            PluginContext.Log.Info("EldaNix: guest QR scan " + scan + " (" + transport + ") bound to order " + orderId);
            // Resolution runs on the thread pool, so the scan handler returns without waiting for
            // the engine.
            Task.Run(() => ResolveGuest(orderId, state, phone, scan));
            return consumed;
        }

        private void ResolveGuest(Guid orderId, OrderLoyaltyState state, string phone, int scan)
        {
            var outcome = Engine.ResolveGuest(new GuestResolveRequest
            {
                OrganizationId = Config.OrganizationId, Phone = phone, CreateIfMissing = Config.GuestQr.CreateIfMissing,
                Source = GuestSources.Qr, CorrelationId = orderId.ToString("D")
            }).GetAwaiter().GetResult();
            bool applied;
            // The resolution is kept only if this scan is still the order's latest; otherwise it
            // is dropped and not persisted.
            lock (state.Sync) applied = state.TrySetResolution(scan, outcome.Resolution, outcome.Response?.HasBonusWallet, outcome.Response?.GuestId);
            if (applied) PersistGuest(orderId, state);
            PluginContext.Log.Info("EldaNix: guest resolve for scan " + scan + " of order " + orderId + ": " + outcome.Resolution + (applied ? string.Empty : " (a newer scan replaced it; ignored)"));
        }

        /// <summary>persistInOrder: the QR guest goes into the order's external data, to be restored after a restart.</summary>
        private void PersistGuest(Guid orderId, OrderLoyaltyState state)
        {
            // Persisting requires the config flag and a guest that came from a QR; the JSON holds
            // the phone and the resolved guest id.
            if (!Config.GuestQr.PersistInOrder) return;
            string value;
            lock (state.Sync)
            {
                if (state.GuestSource != GuestSources.Qr || state.Guest == null) return;
                value = new JObject { ["phone"] = state.Guest.Phone, ["resolvedGuestId"] = state.ResolvedGuestId }.ToString(Newtonsoft.Json.Formatting.None);
            }
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            // External data is written only while the order is New or Bill.
            if (order != null && (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill))
                PluginContext.Operations.AddOrderExternalData(order, GuestDataKey, value, false, PluginContext.Operations.GetDefaultCredentials());
        }

        private void RestoreGuests()
        {
            // Runs once in the constructor; orders without the key are skipped.
            if (!Config.GuestQr.PersistInOrder) return;
            foreach (var order in PluginContext.Operations.GetOrders(false, false))
            {
                var value = PluginContext.Operations.TryGetOrderExternalDataByKey(order, GuestDataKey);
                if (string.IsNullOrEmpty(value)) continue;
                var saved = JObject.Parse(value);
                var state = State(order.Id);
                // Restores the phone and the resolved guest id saved by PersistGuest.
                lock (state.Sync) state.RestoreGuest(new GuestIdentifier { Phone = (string)saved["phone"] }, (string)saved["resolvedGuestId"]);
                PluginContext.Log.Info("EldaNix: guest restored for order " + order.Id);
            }
        }

        /// <summary>A slid card whose track is a mobile phone identifies the guest by that phone.</summary>
        private void OnCardSlid(InputEventArgs e)
        {
            var qr = TryBindQr(e.OrderId, e.Data, GuestQrEvents.Card);
            // A matched QR prefix ends handling here, even when its phone was invalid; Handled
            // follows whether it was consumed.
            if (qr.HasValue)
            {
                e.Handled |= qr.Value;
                return;
            }
            string phone;
            // A track that does not normalize to a phone is left unhandled for others.
            if (!ShadowPhoneTrack.TryNormalize(e.Data, out phone)) return;
            var state = State(e.OrderId);
            // Binds the phone from the track, keeping the current iiko customer id, and marks the
            // slide handled.
            lock (state.Sync) state.ReplaceGuest(new GuestIdentifier { Phone = phone }, state.IikoCustomerId, GuestSources.CardTrack);
            e.Handled = true;
            PluginContext.Log.Info("EldaNix: guest identified by card track for order " + e.OrderId);
        }

        /// <summary>Shadow mode: the order's single iiko customer gives the guest's phone when no guest is bound.</summary>
        private void SelectIikoCustomer(IOrder order)
        {
            var state = State(order.Id);
            // The selection and the guest replacement happen under one lock, so a guest bound
            // meanwhile is not overwritten.
            lock (state.Sync)
            {
                Guid customerId;
                string phone;
                // TrySelectPhone gets the mode flags, whether a known guest is already bound, the
                // customer ids and a phone lookup by id; it fails, and nothing changes, unless it
                // picks one.
                if (!ShadowAutoGuestSelector.TrySelectPhone(Config.IsShadowMode, Config.ShadowAutoGuestFromCustomerId,
                        state.Guest != null && !state.Guest.IsAnonymous,
                        () => (order.Customers ?? new IClient[0]).Where(c => c != null).Select(c => c.Id),
                        id => order.Customers.Where(c => c != null && c.Id == id).Select(c => c.Phone),
                        out customerId, out phone))
                    return;
                state.ReplaceGuest(new GuestIdentifier { Phone = phone }, customerId, GuestSources.IikoCustomer);
            }
            PluginContext.Log.Info("EldaNix: guest taken from the iiko customer of order " + order.Id);
        }

        /// <summary>The cashier enters a coupon for the order; live mode holds it at the engine.</summary>
        private void EnterCoupon(Guid orderId, IViewManager viewManager)
        {
            // A blank or cancelled entry leaves the order's coupon unchanged.
            var code = viewManager.ShowInputDialog("TelmedexCard: код купона")?.Trim();
            if (string.IsNullOrEmpty(code)) return;
            var state = State(orderId);
            GuestIdentifier guest;
            string previous;
            lock (state.Sync)
            {
                // The new code is set before the hold so Calculate sends it; the previous one is
                // kept to restore on any failure.
                previous = state.CouponCode;
                state.CouponCode = code;
                guest = state.Guest;
            }
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (!Config.IsShadowMode)
            {
                long total = Money.ToKopecks(order.ResultSum);
                // An order without a total gets no hold: the coupon journal cannot keep one, so it would be left at the engine.
                var outcome = total <= 0 ? new CouponOpOutcome<CouponHoldResponse> { Status = CouponOpStatus.DefinitivelyRejected }
                    : Engine.HoldCoupon(new CouponHoldRequest { OrganizationId = Config.OrganizationId, Guest = guest, Code = code, OrderTotal = total, SourceRefId = orderId.ToString("D") })
                        .GetAwaiter().GetResult();
                if (outcome.Status == CouponOpStatus.Success && outcome.Response != null)
                {
                    // One coupon per order: the earlier hold is released before the new one takes its place.
                    var earlier = _coupons.Snapshot().FirstOrDefault(x => x.OrderId == orderId && x.State == "held" && x.CouponHoldId != outcome.Response.CouponHoldId);
                    if (earlier != null)
                        SettleCoupon(orderId, Cancel);
                    // An earlier hold the engine did not release stays the order's coupon; the new hold is given back.
                    if (earlier != null && _coupons.Snapshot().Any(x => x.OrderId == orderId && x.State == "held"))
                    {
                        _coupons.Put(earlier);
                        // The new hold's cancel result is not checked; the earlier entry is
                        // written back and the old code restored.
                        Engine.CancelCouponHold(new CouponCancelHoldRequest { CouponHoldId = outcome.Response.CouponHoldId, SourceRefId = orderId.ToString("D") }).GetAwaiter().GetResult();
                        lock (state.Sync) state.CouponCode = previous;
                        PluginContext.Log.Warn("EldaNix: coupon not held for order " + orderId + " (earlier coupon hold not released)");
                        return;
                    }
                    DateTime expires;
                    _coupons.Put(new PendingCouponRedemption
                    {
                        OrderId = orderId, Guest = guest, Code = code, OrderTotal = total, State = "held", CouponHoldId = outcome.Response.CouponHoldId,
                        ExpiresAtUtc = DateTime.TryParse(outcome.Response.ExpiresAt, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out expires) ? expires : (DateTime?)null
                    });
                    PluginContext.Log.Info("EldaNix: coupon held for order " + orderId + ", discount " + Money.Format(outcome.Response.DiscountSum));
                }
                else
                {
                    // Any failed or rejected hold restores the previous code and skips
                    // recalculation.
                    lock (state.Sync) state.CouponCode = previous;
                    PluginContext.Log.Warn("EldaNix: coupon not held for order " + orderId + " (" + outcome.Status + ")");
                    return;
                }
            }
            // Shadow mode reaches here without a hold; Calculate applies the discount only in live
            // mode.
            Calculate(order, true);
        }

        private void SettleCoupon(Guid orderId, string action)
        {
            // The action is set for the order before the first held entry is applied, so a failed
            // attempt stays journaled with it.
            _coupons.SetDesiredActionForOrder(orderId, action);
            var entry = _coupons.Snapshot().FirstOrDefault(x => x.OrderId == orderId && x.State == "held");
            if (entry != null) ApplyCoupon(entry);
        }

        private void ApplyCoupon(PendingCouponRedemption entry)
        {
            // The order id in "D" form (hyphenated) is the source reference for confirm and
            // cancel.
            var sourceRefId = entry.OrderId.ToString("D");
            CouponOpStatus status;
            if (entry.DesiredAction == Confirm)
            {
                var outcome = Engine.ConfirmCouponHold(new CouponConfirmRequest { CouponHoldId = entry.CouponHoldId, SourceRefId = sourceRefId }).GetAwaiter().GetResult();
                status = outcome.Status;
                if (status == CouponOpStatus.Success)
                    _coupons.MarkRedeemed(entry.OrderId, outcome.Response?.CouponRedemptionId ?? entry.CouponHoldId, sourceRefId + ":reversal");
            }
            else
            {
                status = Engine.CancelCouponHold(new CouponCancelHoldRequest { CouponHoldId = entry.CouponHoldId, SourceRefId = sourceRefId }).GetAwaiter().GetResult().Status;
                if (status == CouponOpStatus.Success) _coupons.Remove(entry.OrderId);
            }
            // A definitive rejection drops the entry for either action; transient failures keep it
            // for RetryPending.
            if (status == CouponOpStatus.DefinitivelyRejected) _coupons.Remove(entry.OrderId);
            PluginContext.Log.Info("EldaNix: coupon " + entry.DesiredAction + " for order " + entry.OrderId + ": " + status);
        }

        /// <summary>A redeemed coupon of a returned order is given back; kept with "cancel" until the engine answers.</summary>
        private void ReverseCoupon(Guid orderId)
        {
            var entry = _coupons.Snapshot().FirstOrDefault(x => x.OrderId == orderId && x.State == "redeemed");
            if (entry == null) return;
            // The Cancel action is journaled before the engine call, so an interrupted reversal is
            // retried at the next start.
            entry.DesiredAction = Cancel;
            _coupons.Put(entry);
            var status = Engine.CancelCouponRedeem(new CouponRedeemCancelRequest { CouponRedemptionId = entry.CouponRedemptionId, SourceRefId = entry.ReversalRefId })
                .GetAwaiter().GetResult().Status;
            // Every status except a transient failure, a definitive rejection included, removes
            // the entry.
            if (status != CouponOpStatus.TransientFailure) _coupons.Remove(orderId);
            PluginContext.Log.Info("EldaNix: coupon redemption reversal for order " + orderId + ": " + status);
        }

        /// <summary>Accrues a closed order; an uncertain outcome is settled later by the engine's status of the same request.</summary>
        private void SendAccrual(PendingAccrual entry)
        {
            // The order id is the source reference for both the status query and the accrue, so
            // both name the same request.
            var request = new AccrueRequest { OrganizationId = Config.OrganizationId, SourceRefId = entry.OrderId.ToString("D"), Guest = entry.Guest, Order = entry.Order };
            // Ready means an accrue was already sent; its status is asked first so a completed
            // accrual is not sent again. A null status keeps the entry and sends nothing.
            if (entry.Ready)
            {
                var status = Engine.GetAccrualStatus(request).GetAwaiter().GetResult();
                if (status == null) return;
                if (string.Equals(status.State, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    _accruals.Remove(entry.OrderId);
                    PluginContext.Log.Info("EldaNix: accrual for order " + entry.OrderId + " settled by status, " + Money.Format(status.Amount));
                    return;
                }
            }
            // Marked before sending, so a lost answer leads to a status check next time.
            _accruals.MarkReady(entry.OrderId);
            var response = Engine.Accrue(request).GetAwaiter().GetResult();
            if (response == null)
            {
                PluginContext.Log.Warn("EldaNix: accrual for order " + entry.OrderId + " uncertain; kept to settle by status");
                return;
            }
            // Any answer settles the entry, including one the engine reports as already existing.
            _accruals.Remove(entry.OrderId);
            PluginContext.Log.Info("EldaNix: accrued " + Money.Format(response.AccruedSum) + " for order " + entry.OrderId + (response.AlreadyExisted ? " (already existed)" : ""));
        }

        /// <summary>Shadow mode: one line per closed order comparing our calculation with what iiko applied.</summary>
        private void Observe(IOrder order)
        {
            var state = State(order.Id);
            CalculateResponse calculation;
            lock (state.Sync) calculation = state.LastCalculation;
            // Without a stored calculation one is made now, without applying a discount, and
            // flagged as calculated at close.
            bool atClose = calculation == null;
            if (atClose) calculation = Calculate(order, false);
            var record = new ShadowObservationRecord
            {
                TimestampUtc = DateTime.UtcNow.ToString("o"),
                Point = "order_closed",
                OrderId = order.Id.ToString("D"),
                OrderNumber = order.Number,
                FiscalChequeNumbers = order.FiscalChequeNumbers?.ToArray(),
                OrderFullSum = Money.ToKopecks(order.Items.Sum(x => x.Price * x.Amount + x.Modifiers.Sum(m => m.Price * m.Amount))),
                OrderResultSum = Money.ToKopecks(order.ResultSum)
            };
            // All guest and coupon fields are read under one lock so the record reflects a single
            // state.
            lock (state.Sync)
            {
                record.GuestFingerprint = FingerprintGuest(state.Guest);
                record.GuestPresent = state.Guest != null && !state.Guest.IsAnonymous;
                record.GuestSource = state.GuestSource;
                record.GuestResolution = state.GuestResolution;
                record.GuestCreated = state.GuestResolution == GuestResolutions.Created;
                record.GuestHasWallet = state.GuestHasWallet;
                record.IikoCustomerId = state.IikoCustomerId;
                record.IikoCustomerPresent = state.IikoCustomerId.HasValue;
                record.Qr = state.Qr?.ToLogInfo(order.CloseTime?.ToUniversalTime());
                // The match is set only when a QR scan and an iiko customer are both present: the
                // customer's normalized phone must equal the guest's phone exactly.
                if (state.Qr != null && state.IikoCustomerId.HasValue)
                {
                    string customerPhone;
                    var customer = order.Customers?.FirstOrDefault(c => c != null && c.Id == state.IikoCustomerId.Value);
                    record.IikoCustomerMatchesQr = customer != null && ShadowAutoGuestSelector.TryNormalizeRussianMobile(customer.Phone, out customerPhone)
                        && string.Equals(customerPhone, state.Guest?.Phone, StringComparison.Ordinal);
                }
                record.Our = new ShadowOurResult
                {
                    HadCalculation = calculation != null,
                    CalculatedAtClose = atClose,
                    DiscountSum = (calculation?.Discounts ?? new DiscountResult[0]).Where(x => x != null).Sum(x => x.Sum),
                    BonusAvailableSum = SelectBonusPayment(calculation)?.MaxSum ?? 0,
                    HasCouponCode = !string.IsNullOrEmpty(state.CouponCode),
                    CouponSource = string.IsNullOrEmpty(state.CouponCode) ? null : "dialog",
                    CouponFingerprint = string.IsNullOrEmpty(state.CouponCode) ? null : FingerprintGuest(new GuestIdentifier { Id = state.CouponCode }),
                    ApplicableManualConditions = new string[0],
                    Warnings = calculation?.Warnings,
                    Degraded = calculation == null || calculation.Engine?.Degraded == true,
                    RulesVersion = calculation?.Engine?.RulesVersion ?? 0
                };
            }
            // iiko's side: all applied discounts, whether any is non-selective, selective ones,
            // and payments of any payment system.
            record.IikoCard = new ShadowIikoCardResult
            {
                AppliedDiscountsSum = order.Discounts.Sum(x => Money.ToKopecks(x.Sum)),
                HasFixedDiscounts = order.Discounts.Any(x => !x.IsSelective),
                DynamicDiscountsSum = order.Discounts.Where(x => x.IsSelective).Sum(x => Money.ToKopecks(x.Sum)),
                PaymentDiscountsSum = order.Payments.Where(x => x.Type != null && !string.IsNullOrEmpty(x.Type.PaymentSystemKey)).Sum(x => Money.ToKopecks(x.Sum)),
                ManualConditionIds = new string[0],
                Discounts = order.Discounts.Select(x => new ShadowIikoDiscountLine { TypeName = x.DiscountType?.Name, Sum = Money.ToKopecks(x.Sum) }).ToArray(),
                Payments = order.Payments.Select(x => new ShadowPaymentLine { TypeName = x.Type?.Name, Kind = x.Type?.Kind.ToString(), Sum = Money.ToKopecks(x.Sum) }).ToArray()
            };
            // Our sum minus iiko's, in kopecks: 17500 against 15000 gives 2500 and the detail
            // "our=17500;iiko=15000".
            record.DiscountSumDiffKopecks = record.Our.DiscountSum - record.IikoCard.AppliedDiscountsSum;
            record.DiscountSumMatch = record.DiscountSumDiffKopecks == 0;
            record.MismatchDetail = record.DiscountSumMatch ? null
                : "our=" + record.Our.DiscountSum + ";iiko=" + record.IikoCard.AppliedDiscountsSum;
            _shadowLog.Write(record);
        }

        private void Apply(PendingTransaction entry)
        {
            // Confirm calls the engine's confirm; any other action cancels. A null response counts
            // as failure.
            bool ok = entry.DesiredAction == Confirm
                ? Engine.Confirm(new ConfirmRequest { TransactionId = entry.TransactionId, SourceRefId = entry.SourceRefId }).GetAwaiter().GetResult()?.Ok == true
                : Engine.Cancel(new CancelRequest { TransactionId = entry.TransactionId, SourceRefId = entry.SourceRefId }).GetAwaiter().GetResult()?.Ok == true;
            // A failed entry stays in the journal with its action for the next RetryPending.
            if (ok) _pending.Remove(entry.TransactionId);
            PluginContext.Log.Info("EldaNix: bonus hold " + entry.TransactionId + " " + entry.DesiredAction + (ok ? " done" : " failed; kept for a retry"));
        }

        public void Dispose()
        {
            // Notifications are unsubscribed first, so no handler runs while the processor and
            // engine client are released.
            _orderChanges.Dispose();
            _barcodes.Dispose();
            _cards.Dispose();
            _couponButton.Dispose();
            _paymentSystem.Dispose();
            _processor.Dispose();
            Engine.Dispose();
            PluginContext.Log.Info("EldaNix: stopped");
        }
    }
}
