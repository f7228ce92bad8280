/*
 * Holds the plugin's core models and the pure decisions and workflows around deliveries.
 * CallbackQuiescence is a counting gate: backend callbacks enter it and later leave it, and
 * shutdown closes it and waits for it to drain. For cancellations, CancellationDecision picks the
 * outcome from the current status, and ExternalPaymentCancellation removes external payments,
 * cancels, and restores them if the cancel fails. DeliveryEventIds hashes stable text into
 * deterministic GUIDs so retried reports keep their event ID. CheckoutPlanner turns a claim
 * command's minor-unit amounts into an immutable CheckoutPlan, or into a typed rejection, using
 * host lookups and an exact total check. DeliveryStatusPoller throttles journal scans and reads a
 * bounded round-robin batch of statuses, reporting each new status before saving the journal
 * record.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace IxveZa.Core
{
    /// <summary>State barrier for backend callbacks into single-threaded Iiko.</summary>
    public sealed class CallbackQuiescence
    {
        /// <summary>
        /// Guards both activeCallbacks and closed, and is also the monitor that CloseAndWait waits
        /// on and Exit pulses, so the count and the flag always change under the same lock the
        /// waiter sleeps on.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Number of leases handed out and not yet disposed. It rises only in TryEnter while the
        /// gate is open and falls only in Exit.
        /// </summary>
        private int activeCallbacks;
        /// <summary>
        /// Once CloseAndWait sets this it is never cleared, so the gate cannot be reopened.
        /// </summary>
        private bool closed;

        public bool IsClosed
        {
            get { lock (sync) return closed; }
        }

        /// <summary>
        /// The closed check and the increment share one lock, so a caller that gets true is counted
        /// before any CloseAndWait can see a zero count. A caller that gets false receives a null
        /// lease and must not run its callback.
        /// </summary>
        public bool TryEnter(out IDisposable lease)
        {
            lock (sync)
            {
                if (closed)
                {
                    lease = null;
                    return false;
                }
                activeCallbacks++;
                lease = new CallbackLease(this);
                return true;
            }
        }

        /// <summary>
        /// Stops new callback entries and waits until every entered callback has finished.
        /// Do not call it from a backend callback: that thread is active and cannot drain.
        /// </summary>
        public void CloseAndWait()
        {
            // Setting closed first makes every later TryEnter fail, so the count can only go down
            // while this method waits.
            lock (sync)
            {
                closed = true;
                // Monitor.Wait releases sync while it waits, which lets Exit take the lock. The
                // loop rechecks the count after every wake. With no active callbacks the method
                // returns at once.
                while (activeCallbacks != 0)
                    System.Threading.Monitor.Wait(sync);
            }
        }

        private void Exit()
        {
            lock (sync)
            {
                // More exits than entries would drive the count negative and could release a
                // waiter too early, so such an exit throws instead.
                if (activeCallbacks <= 0)
                    throw new InvalidOperationException("Callback lease accounting underflow.");
                activeCallbacks--;
                // Only a closing waiter cares about the count reaching zero, so the pulse is sent
                // only when both conditions hold.
                if (closed && activeCallbacks == 0)
                    System.Threading.Monitor.PulseAll(sync);
            }
        }

        private sealed class CallbackLease : IDisposable
        {
            private CallbackQuiescence owner;

            public CallbackLease(CallbackQuiescence owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                // Exchange hands the owner to the first Dispose call and leaves null behind. A
                // repeated or concurrent Dispose then skips Exit, so each lease decrements the
                // count at most once.
                System.Threading.Interlocked.Exchange(ref owner, null)?.Exit();
            }
        }
    }

    public sealed class CancellationClaim
    {
        /// <summary>
        /// All properties are get-only and Validate runs at the end of the constructor, so any
        /// instance that exists has already passed the checks.
        /// </summary>
        public CancellationClaim(Guid backendOrderId, Guid iikoOrderId, Guid iikoDeliveryId,
            string reason, string comment, string claimToken, DateTime leaseUntilUtc)
        {
            BackendOrderId = backendOrderId;
            IikoOrderId = iikoOrderId;
            IikoDeliveryId = iikoDeliveryId;
            Reason = reason;
            Comment = comment;
            ClaimToken = claimToken;
            LeaseUntilUtc = leaseUntilUtc;
            Validate();
        }

        public Guid BackendOrderId { get; }
        public Guid IikoOrderId { get; }
        public Guid IikoDeliveryId { get; }
        public string Reason { get; }
        public string Comment { get; }
        public string ClaimToken { get; }
        public DateTime LeaseUntilUtc { get; }

        /// <summary>
        /// Rejects empty GUIDs, a blank claim token and a lease time of Unspecified kind. Reason
        /// and Comment are not checked and may be null. Both Local and Utc kinds pass.
        /// </summary>
        public void Validate()
        {
            Require(BackendOrderId, "BackendOrderId");
            Require(IikoOrderId, "IikoOrderId");
            Require(IikoDeliveryId, "IikoDeliveryId");
            if (string.IsNullOrWhiteSpace(ClaimToken)) throw new ArgumentException("ClaimToken is required.");
            // An Unspecified kind cannot be converted to UTC without guessing, so only Local or
            // Utc is accepted.
            if (LeaseUntilUtc.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("LeaseUntilUtc must carry an explicit kind.");
        }

        private static void Require(Guid value, string name)
        {
            if (value == Guid.Empty) throw new ArgumentException(name + " is required.");
        }
    }
    public static class CancellationDecision
    {
        /// <summary>
        /// The order of checks decides precedence. Cancelled wins over everything, so a repeated
        /// request with no cause still yields AlreadyCancelled. Any status other than Unknown or
        /// New is rejected before the cause is looked at. For example, (New, false) gives
        /// RejectNoCancelCause and (Unknown, true) gives Execute.
        /// </summary>
        public static CancellationOutcome Decide(PluginDeliveryStatus currentStatus, bool hasCancelCause)
        {
            if (currentStatus == PluginDeliveryStatus.Cancelled) return CancellationOutcome.AlreadyCancelled;
            if (currentStatus != PluginDeliveryStatus.Unknown && currentStatus != PluginDeliveryStatus.New)
                return CancellationOutcome.RejectNotNew;
            if (!hasCancelCause) return CancellationOutcome.RejectNoCancelCause;
            return CancellationOutcome.Execute;
        }
    }
    /// <summary>Reported result of cancelling an Iiko delivery.</summary>
    public sealed class CancellationReport
    {
        public CancellationReport(Guid backendOrderId, Guid eventId, string claimToken, CancellationResult result, string detailCode)
        {
            if (backendOrderId == Guid.Empty) throw new ArgumentException("Backend order ID is required.", "backendOrderId");
            if (eventId == Guid.Empty) throw new ArgumentException("Event ID is required.", "eventId");
            if (string.IsNullOrWhiteSpace(claimToken)) throw new ArgumentException("Claim token is required.", "claimToken");
            // The check uses != null, so even an empty detail code is refused for Cancelled.
            // Result values other than Cancelled and Rejected are not checked here.
            if (result == CancellationResult.Cancelled && detailCode != null) throw new ArgumentException("Cancelled results cannot carry a detail code.", "detailCode");
            if (result == CancellationResult.Rejected && string.IsNullOrWhiteSpace(detailCode)) throw new ArgumentException("Rejected results require a detail code.", "detailCode");
            BackendOrderId = backendOrderId; EventId = eventId; ClaimToken = claimToken; Result = result; DetailCode = detailCode;
        }
        public Guid BackendOrderId { get; }
        public Guid EventId { get; }
        public string ClaimToken { get; }
        public CancellationResult Result { get; }
        public string DetailCode { get; }
    }
    public sealed class CancellationExecutionResult
    {
        public CancellationExecutionResult(CancellationResult result, string detailCode)
        {
            // The same detail-code rules as CancellationReport apply here, so an execution
            // result's Result and DetailCode can be copied into a report without failing its
            // checks.
            if (result == CancellationResult.Cancelled && detailCode != null) throw new ArgumentException("Cancelled results cannot carry a detail code.", "detailCode");
            if (result == CancellationResult.Rejected && string.IsNullOrWhiteSpace(detailCode)) throw new ArgumentException("Rejected results require a detail code.", "detailCode");
            Result = result; DetailCode = detailCode;
        }
        public CancellationResult Result { get; }
        public string DetailCode { get; }
    }

    /// <summary>
    /// Cancellation removes any external payments the order carries before asking Iiko
    /// to cancel. If the cancel then fails, the payments are restored; whether the restore
    /// succeeded is reported in the detail code.
    /// </summary>
    public static class ExternalPaymentCancellation
    {
        /// <summary>
        /// Returned when removing external payments throws. The order is left as it was and no
        /// cancel is attempted.
        /// </summary>
        public const string RemoveFailed = "CANCEL_EXTERNAL_PAYMENT_FAILED";
        public const string CancelFailedRestored = "CANCEL_FAILED_PAYMENT_RESTORED";
        public const string CancelFailedNotRestored = "CANCEL_FAILED_PAYMENT_LOST";

        /// <summary>
        /// The steps run in a fixed order: count the external payments, remove them, cancel, and
        /// restore them only if the cancel did not succeed. Removing payments first keeps the
        /// cancel from running against an order that still carries them. Each step that can throw
        /// is caught and turned into a Rejected result with a detail code.
        /// </summary>
        public static CancellationExecutionResult Execute(ICancellationPaymentPort port, Action<string> log)
        {
            if (port == null)
                throw new ArgumentNullException("port");

            int externalPayments;
            // A failure to count means nothing has been touched yet, so the result is a plain
            // Rejected with sdk_error.
            try { externalPayments = port.CountExternalPayments(); }
            catch (Exception ex)
            {
                Log(log, "IxveZa: cancellation could not inspect payments"
                    + "|exceptionType=" + ex.GetType().FullName);
                return new CancellationExecutionResult(CancellationResult.Rejected, "sdk_error");
            }
            // With zero or a negative count there is nothing to remove, so the port's cancel
            // result is returned as is. Exceptions from this Cancel call are not caught in this
            // method.
            if (externalPayments <= 0)
                return port.Cancel();

            // If removal throws, the log line records the payment count. RemoveFailed is returned
            // before any cancel is attempted.
            try { port.RemoveExternalPayments(); }
            catch (Exception ex)
            {
                Log(log, "IxveZa: cancellation external payment removal failed, order unchanged"
                    + "|count=" + externalPayments
                    + "|exceptionType=" + ex.GetType().FullName);
                return new CancellationExecutionResult(CancellationResult.Rejected, RemoveFailed);
            }

            CancellationExecutionResult cancel;
            // A throwing cancel becomes a Rejected sdk_error result, so the restore step below
            // still runs for the payments that were already removed.
            try { cancel = port.Cancel(); }
            catch (Exception ex)
            {
                Log(log, "IxveZa: cancellation failed after payment removal"
                    + "|exceptionType=" + ex.GetType().FullName);
                cancel = new CancellationExecutionResult(CancellationResult.Rejected, "sdk_error");
            }
            if (cancel.Result == CancellationResult.Cancelled)
                return cancel;

            // Restore only after a cancel that did not succeed; restoring after a successful
            // cancel would charge the buyer twice.
            bool restored = false;
            // restored stays false when the restore returns false and also when it throws, so both
            // cases end in CancelFailedNotRestored.
            try { restored = port.RestoreExternalPayments(); }
            catch (Exception ex)
            {
                Log(log, "IxveZa: restoring external payments threw"
                    + "|exceptionType=" + ex.GetType().FullName);
            }
            Log(log, "IxveZa: cancellation rejected after external payment removal"
                + "|cancelDetail=" + cancel.DetailCode
                + "|paymentsRestored=" + restored);
            // The cancel's own detail code only goes to the log. The returned code reports the
            // restore outcome instead. For example, a cancel rejected as sdk_error followed by a
            // restore that returns true yields CANCEL_FAILED_PAYMENT_RESTORED.
            return new CancellationExecutionResult(CancellationResult.Rejected,
                restored ? CancelFailedRestored : CancelFailedNotRestored);
        }

        /// <summary>
        /// Null loggers are skipped and exceptions from the logger are swallowed, so logging can
        /// never change a cancellation result.
        /// </summary>
        private static void Log(Action<string> log, string line)
        {
            if (log == null)
                return;
            try { log(line); } catch { }
        }
    }

    /// <summary>Thrown when the backend does not support a delivery event endpoint.</summary>
    public sealed class DeliveryEndpointUnsupportedException : Exception
    {
        public DeliveryEndpointUnsupportedException(string message) : base(message) { }
    }

    public static class DeliveryEventIds
    {
        /// <summary>
        /// The same order, result and detail code always give the same GUID, so reporting one
        /// outcome again reuses its event ID. The result name is lowercased, and a null detail code
        /// hashes as "none".
        /// </summary>
        public static Guid ForCancellation(Guid backendOrderId, CancellationResult result, string detailCode)
        {
            return FromText(backendOrderId + ":cancel:" + result.ToString().ToLowerInvariant() + ":" + (detailCode ?? "none"));
        }

        /// <summary>
        /// The sequence is part of the hashed text, so reporting the same status again under the
        /// next sequence gets a new ID. Here the status name is not lowercased.
        /// </summary>
        public static Guid ForDeliveryStatus(Guid backendOrderId, PluginDeliveryStatus status, int sequence)
            => FromText(backendOrderId + ":status:" + status + ":" + sequence);

        /// <summary>
        /// Takes the first 16 bytes of the SHA-256 hash of the UTF-8 text and sets the version and
        /// variant bits so the result has the layout of a standard GUID.
        /// </summary>
        private static Guid FromText(string value)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = new byte[16];
                Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(value)), bytes, bytes.Length);
                // Guid(byte[]) reads bytes 6–7 little-endian, so byte 7 is the high byte of the
                // third group. Setting its top nibble to 5 makes the string form show version 5.
                // The top two bits of byte 8 are set to binary 10, the standard variant.
                bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50);
                bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
                return new Guid(bytes);
            }
        }
    }
    /// <summary>Host-resolved payment code state.</summary>
    public sealed class CheckoutPaymentCodeResolution
    {
        /// <summary>
        /// Exists decides whether a payment code may be used at all. CanBeExternalProcessed is also
        /// required when CheckoutPlanner treats the payment as external.
        /// </summary>
        public CheckoutPaymentCodeResolution(bool exists, bool canBeExternalProcessed)
        {
            Exists = exists;
            CanBeExternalProcessed = canBeExternalProcessed;
        }

        public bool Exists { get; }
        public bool CanBeExternalProcessed { get; }
    }

    /// <summary>One immutable payment operation.</summary>
    public sealed class CheckoutPaymentPlanEntry
    {
        /// <summary>
        /// No checks are made here. CheckoutPlanner passes in only resolved codes and major-unit
        /// amounts, and it skips zero amounts.
        /// </summary>
        public CheckoutPaymentPlanEntry(string code, decimal amount, CheckoutPaymentApplication application)
        {
            Code = code;
            Amount = amount;
            Application = application;
        }

        public string Code { get; }
        public decimal Amount { get; }
        public CheckoutPaymentApplication Application { get; }
    }

    /// <summary>One immutable discount.</summary>
    public sealed class CheckoutDiscountPlanEntry
    {
        public CheckoutDiscountPlanEntry(Guid discountTypeId, decimal sum)
        {
            DiscountTypeId = discountTypeId;
            Sum = sum;
        }

        public Guid DiscountTypeId { get; }
        public decimal Sum { get; }
    }

    /// <summary>One immutable checkout gift item.</summary>
    public sealed class CheckoutGiftLinePlanEntry
    {
        /// <summary>
        /// PredefinedPrice is always zero, and CheckoutPlanner leaves gift lines out of the total
        /// check, so gifts never change the amount that must be paid.
        /// </summary>
        public CheckoutGiftLinePlanEntry(Guid itemId, Guid productId, decimal amount)
        {
            ItemId = itemId;
            ProductId = productId;
            Amount = amount;
            PredefinedPrice = 0m;
        }

        public Guid ItemId { get; }
        public Guid ProductId { get; }
        public decimal Amount { get; }
        public decimal PredefinedPrice { get; }
    }

    /// <summary>One immutable checkout delivery fee item.</summary>
    public sealed class CheckoutDeliveryFeePlanEntry
    {
        /// <summary>
        /// A fee needs both IDs and a positive price. Amount is fixed at 1, so PredefinedPrice is
        /// the whole fee, and CheckoutPlanner adds it once to the order total.
        /// </summary>
        public CheckoutDeliveryFeePlanEntry(Guid itemId, Guid productId, decimal predefinedPrice)
        {
            if (itemId == Guid.Empty)
                throw new ArgumentException("Delivery fee item ID is required.", "itemId");
            if (productId == Guid.Empty)
                throw new ArgumentException("Delivery fee product ID is required.", "productId");
            if (predefinedPrice <= 0m)
                throw new ArgumentOutOfRangeException("predefinedPrice");

            ItemId = itemId;
            ProductId = productId;
            Amount = 1m;
            PredefinedPrice = predefinedPrice;
        }

        public Guid ItemId { get; }
        public Guid ProductId { get; }
        public decimal Amount { get; }
        public decimal PredefinedPrice { get; }
    }

    /// <summary>Immutable plan; never owns host products, cart items, payments, or lookups.</summary>
    public sealed class CheckoutPlan
    {
        /// <summary>
        /// ToList copies each input into a new list, so later changes to the caller's collections
        /// do not reach the plan. A null input becomes an empty list.
        /// </summary>
        internal CheckoutPlan(
            bool isApplicable,
            IEnumerable<CheckoutPaymentPlanEntry> payments,
            IEnumerable<CheckoutDiscountPlanEntry> discounts,
            IEnumerable<CheckoutGiftLinePlanEntry> giftLines,
            CheckoutDeliveryFeePlanEntry deliveryFee)
        {
            IsApplicable = isApplicable;
            Payments = ReadOnly(payments);
            Discounts = ReadOnly(discounts);
            GiftLines = ReadOnly(giftLines);
            DeliveryFee = deliveryFee;
        }

        public bool IsApplicable { get; }
        public IReadOnlyList<CheckoutPaymentPlanEntry> Payments { get; }
        public IReadOnlyList<CheckoutDiscountPlanEntry> Discounts { get; }
        public IReadOnlyList<CheckoutGiftLinePlanEntry> GiftLines { get; }
        public CheckoutDeliveryFeePlanEntry DeliveryFee { get; }

        /// <summary>
        /// Each read builds a new instance with empty lists and no delivery fee.
        /// </summary>
        public static CheckoutPlan NotApplicable
        {
            get { return new CheckoutPlan(false, null, null, null, null); }
        }

        private static ReadOnlyCollection<T> ReadOnly<T>(IEnumerable<T> values)
        {
            return new ReadOnlyCollection<T>((values ?? Enumerable.Empty<T>()).ToList());
        }
    }

    /// <summary>Typed for-new-checkout rejection request.</summary>
    public sealed class CheckoutRejection
    {
        /// <summary>
        /// Only these five codes are allowed. They are the ones CheckoutPlanner emits, and any
        /// other code throws, so a rejection always carries a known code.
        /// </summary>
        public CheckoutRejection(string detailCode)
        {
            if (detailCode != "POS_PAYMENT_TYPE_UNKNOWN"
                && detailCode != "POS_DISCOUNT_TYPE_UNKNOWN"
                && detailCode != "POS_GIFT_PRODUCT_UNKNOWN"
                && detailCode != "POS_DELIVERY_PRODUCT_UNKNOWN"
                && detailCode != "POS_TOTAL_MISMATCH")
                throw new ArgumentException("Unknown checkout rejection detail code.", "detailCode");
            DetailCode = detailCode;
        }

        public string DetailCode { get; }
    }

    /// <summary>Domain result: applicable plan, not-applicable, or rejection.</summary>
    public sealed class CheckoutPlanningResult
    {
        /// <summary>
        /// The constructor is private, so only ForPlan and ForRejection create results.
        /// ForRejection leaves Plan null and ForPlan leaves Rejection null.
        /// </summary>
        private CheckoutPlanningResult(CheckoutPlan plan, CheckoutRejection rejection)
        {
            Plan = plan;
            Rejection = rejection;
        }

        public CheckoutPlan Plan { get; }
        public CheckoutRejection Rejection { get; }
        /// <summary>
        /// True only for a plan whose IsApplicable is false. A rejection has a null Plan, so it
        /// reports false here.
        /// </summary>
        public bool IsNotApplicable => Plan != null && !Plan.IsApplicable && Rejection == null;

        internal static CheckoutPlanningResult ForPlan(CheckoutPlan plan) => new CheckoutPlanningResult(plan, null);

        internal static CheckoutPlanningResult ForRejection(string detailCode)
            => new CheckoutPlanningResult(null, new CheckoutRejection(detailCode));
    }

    /// <summary>Non-retryable checkout binding rejection.</summary>
    public sealed class CheckoutRejectedException : Exception
    {
        public CheckoutRejectedException(string detailCode)
            : base(detailCode)
        {
            // Building a CheckoutRejection checks the detail code, so an unknown code throws
            // ArgumentException from this constructor.
            DetailCode = new CheckoutRejection(detailCode).DetailCode;
        }

        public string DetailCode { get; }
    }

    /// <summary>
    /// Pure monetary interpretation: minor -> major decimal, no host mutations.
    /// </summary>
    public static class CheckoutPlanner
    {
        /// <summary>
        /// Checks run in this order: payments, discounts, gift lines, delivery fee, then the total.
        /// The first failure returns its rejection code and no plan is built. Amounts arrive in
        /// minor units and are divided by 100, so 12345 becomes 123.45m.
        /// </summary>
        public static CheckoutPlanningResult Build(
            DeliveryClaimCommand command,
            IReadOnlyDictionary<string, CheckoutPaymentCodeResolution> resolvedPaymentCodes,
            ISet<Guid> resolvedDiscountTypeIds,
            ISet<Guid> resolvedGiftProductIds,
            ISet<Guid> resolvedDeliveryFeeProductIds)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            // Null lookups are replaced by empty ones, so any code or ID the command refers to
            // then fails to resolve and leads to a rejection.
            resolvedPaymentCodes = resolvedPaymentCodes ?? new Dictionary<string, CheckoutPaymentCodeResolution>(StringComparer.Ordinal);
            resolvedDiscountTypeIds = resolvedDiscountTypeIds ?? new HashSet<Guid>();
            resolvedGiftProductIds = resolvedGiftProductIds ?? new HashSet<Guid>();
            resolvedDeliveryFeeProductIds = resolvedDeliveryFeeProductIds ?? new HashSet<Guid>();

            // A command with neither payment form gets the not-applicable plan, and none of the
            // lookups are checked.
            if (command.Payment == null && command.Payments == null)
                return CheckoutPlanningResult.ForPlan(CheckoutPlan.NotApplicable);
            // A Payments list takes precedence. Otherwise the single Payment is wrapped as a
            // one-entry list.
            IReadOnlyList<DeliveryPaymentEntry> submittedPayments = command.Payments
                ?? new[] { new DeliveryPaymentEntry(command.Payment.Code, command.Payment.AmountMinor) };
            var payments = new List<CheckoutPaymentPlanEntry>();
            for (int paymentIndex = 0; paymentIndex < submittedPayments.Count; paymentIndex++)
            {
                DeliveryPaymentEntry submittedPayment = submittedPayments[paymentIndex];
                CheckoutPaymentCodeResolution resolvedPayment;
                if (!resolvedPaymentCodes.TryGetValue(submittedPayment.Code, out resolvedPayment)
                    || resolvedPayment == null
                    || !resolvedPayment.Exists)
                    return CheckoutPlanningResult.ForRejection("POS_PAYMENT_TYPE_UNKNOWN");

                // Entries after the first are always external. The first is external only when
                // Method is exactly "online". For example, [cash 50000, card 30000] with Method
                // "cash" gives a Preliminary entry followed by an ExternalProcessed entry, and
                // only the second needs CanBeExternalProcessed.
                bool isExternal = paymentIndex > 0 || command.Payment.Method == "online";
                if (isExternal && !resolvedPayment.CanBeExternalProcessed)
                    return CheckoutPlanningResult.ForRejection("POS_PAYMENT_TYPE_UNKNOWN");
                // A zero amount is still checked against the lookup, but it adds no plan entry. It
                // would contribute nothing to the paid sum anyway.
                if (submittedPayment.AmountMinor != 0)
                    payments.Add(new CheckoutPaymentPlanEntry(submittedPayment.Code, submittedPayment.AmountMinor / 100.0m, isExternal ? CheckoutPaymentApplication.ExternalProcessed : CheckoutPaymentApplication.Preliminary));
            }

            var discounts = new List<CheckoutDiscountPlanEntry>();
            // A null discount list is treated as empty. Each discount's type must be among the
            // resolved IDs.
            foreach (DeliveryDiscount discount in command.Discounts ?? new ReadOnlyCollection<DeliveryDiscount>(new List<DeliveryDiscount>()))
            {
                if (!resolvedDiscountTypeIds.Contains(discount.DiscountTypeId))
                    return CheckoutPlanningResult.ForRejection("POS_DISCOUNT_TYPE_UNKNOWN");
                discounts.Add(new CheckoutDiscountPlanEntry(discount.DiscountTypeId, discount.SumMinor / 100.0m));
            }

            var giftLines = new List<CheckoutGiftLinePlanEntry>();
            // A null gift list is treated as empty. The line index goes into the item ID, so two
            // gift lines for the same product still get different IDs.
            for (int index = 0; index < (command.GiftLines == null ? 0 : command.GiftLines.Count); index++)
            {
                DeliveryGiftLine gift = command.GiftLines[index];
                if (!resolvedGiftProductIds.Contains(gift.IikoProductId))
                    return CheckoutPlanningResult.ForRejection("POS_GIFT_PRODUCT_UNKNOWN");
                // Gift.Amount is the quantity. Gift lines play no part in the total check below.
                giftLines.Add(new CheckoutGiftLinePlanEntry(StableGiftItemId(command.OrderId, gift.IikoProductId, index), gift.IikoProductId, gift.Amount));
            }

            CheckoutDeliveryFeePlanEntry deliveryFee = null;
            // The fee line is optional. If present, its product must be among the resolved fee
            // products, and its price must be positive, or the CheckoutDeliveryFeePlanEntry
            // constructor throws.
            if (command.DeliveryFeeLine != null)
            {
                if (!resolvedDeliveryFeeProductIds.Contains(command.DeliveryFeeLine.IikoProductId))
                    return CheckoutPlanningResult.ForRejection("POS_DELIVERY_PRODUCT_UNKNOWN");
                deliveryFee = new CheckoutDeliveryFeePlanEntry(
                    StableDeliveryFeeItemId(command.OrderId),
                    command.DeliveryFeeLine.IikoProductId,
                    command.DeliveryFeeLine.PriceMinor / 100.0m);
            }

            // The expected sum is price times amount for every product and every modifier. A
            // missing or negative price means the total cannot be checked, so the command is
            // rejected as a mismatch. Modifier amounts are multiplied by their own price, not by
            // the product's amount.
            decimal expected = 0.0m;
            foreach (DeliveryProduct product in command.Products)
            {
                if (!product.PredefinedPrice.HasValue || product.PredefinedPrice.Value < 0.0m)
                    return CheckoutPlanningResult.ForRejection("POS_TOTAL_MISMATCH");
                expected += product.PredefinedPrice.Value * product.Amount;
                foreach (DeliveryModifier modifier in product.Modifiers)
                {
                    if (!modifier.PredefinedPrice.HasValue || modifier.PredefinedPrice.Value < 0.0m)
                        return CheckoutPlanningResult.ForRejection("POS_TOTAL_MISMATCH");
                    expected += modifier.PredefinedPrice.Value * modifier.Amount;
                }
            }
            decimal paid = payments.Sum(x => x.Amount);
            // The order total must equal the paid sum exactly, in decimal. Example: product 2 ×
            // 150.00 plus modifier 1 × 20.00 gives 320.00. Subtract a 2000 discount (20.00) and
            // add a 15000 fee (150.00) to get 450.00. Payments of 30000 and 15000 sum to 450.00,
            // so a plan is returned.
            decimal finalOrderSum = expected - discounts.Sum(x => x.Sum) + (deliveryFee == null ? 0.0m : deliveryFee.PredefinedPrice);
            if (finalOrderSum != paid)
                return CheckoutPlanningResult.ForRejection("POS_TOTAL_MISMATCH");

            return CheckoutPlanningResult.ForPlan(new CheckoutPlan(true, payments, discounts, giftLines, deliveryFee));
        }

        /// <summary>
        /// Uses the same hashing and bit-setting as DeliveryEventIds, so rebuilding the plan for
        /// the same order, product and position yields the same item ID.
        /// </summary>
        private static Guid StableGiftItemId(Guid orderId, Guid productId, int index)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(orderId + ":gift:" + productId + ":" + index);
                var value = sha.ComputeHash(bytes).Take(16).ToArray();
                value[7] = (byte)((value[7] & 0x0f) | 0x50);
                value[8] = (byte)((value[8] & 0x3f) | 0x80);
                return new Guid(value);
            }
        }

        /// <summary>
        /// Only the order ID is hashed, since an order has at most one fee line. Its fee item ID is
        /// therefore fixed.
        /// </summary>
        private static Guid StableDeliveryFeeItemId(Guid orderId)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(orderId + ":deliveryFee");
                var value = sha.ComputeHash(bytes).Take(16).ToArray();
                value[7] = (byte)((value[7] & 0x0f) | 0x50);
                value[8] = (byte)((value[8] & 0x3f) | 0x80);
                return new Guid(value);
            }
        }
    }
    public static class DeliveryAddressResolution
    {
        /// <summary>
        /// A supplied street ID wins and the name is ignored; only its emptiness is checked.
        /// Otherwise the name is required and must match exactly one non-empty ID. Two matches
        /// throw with "matches: 2" in the message.
        /// </summary>
        public static Guid ResolveStreetId(
            Guid? requestedStreetId,
            string streetName,
            IEnumerable<Guid> matchingStreetIds)
        {
            if (requestedStreetId.HasValue)
                return RequireNonEmpty(requestedStreetId.Value, "Delivery street ID");
            if (string.IsNullOrWhiteSpace(streetName))
                throw new InvalidOperationException("Delivery street name is required when street ID is not provided.");

            var matches = (matchingStreetIds ?? Enumerable.Empty<Guid>()).ToList();
            if (matches.Count != 1 || matches[0] == Guid.Empty)
                throw new InvalidOperationException("Delivery street must resolve to exactly one directory record: '" + streetName + "' (matches: " + matches.Count + ").");
            return matches[0];
        }

        /// <summary>
        /// With no region requested, Guid.Empty is returned to mean no region. A requested region
        /// must be non-empty and confirmed by the callback. A null callback counts as not found.
        /// </summary>
        public static Guid ResolveOptionalRegionId(Guid? requestedRegionId, Func<Guid, bool> regionExists)
        {
            if (!requestedRegionId.HasValue)
                return Guid.Empty;
            Guid regionId = RequireNonEmpty(requestedRegionId.Value, "Delivery region ID");
            if (regionExists == null || !regionExists(regionId))
                throw new InvalidOperationException("Delivery region not found: " + regionId.ToString("D"));
            return regionId;
        }

        public static Guid RequireNonEmpty(Guid id, string description)
        {
            if (id == Guid.Empty)
                throw new InvalidOperationException(description + " must not be empty.");
            return id;
        }
    }

    /// <summary>Pure, host-provider-limited client existence decision.</summary>
    public static class DeliveryClientResolution
    {
        /// <summary>
        /// Phone search is a refreshed-directory fallback for IDs the process cache may not know.
        /// It must never turn a missing preselected ID back into a create request.
        /// </summary>
        public static bool ShouldLookupByPhone(bool foundById, string phone)
            => !foundById && !string.IsNullOrWhiteSpace(phone);

        /// <summary>
        /// A hit from either lookup is enough for Existing. New is returned only when both are
        /// false.
        /// </summary>
        public static DeliveryClientExistence Decide(bool foundById, bool foundByPhone)
            => foundById || foundByPhone ? DeliveryClientExistence.Existing : DeliveryClientExistence.New;
    }

    public sealed class DeliveryStatusPoller
    {
        /// <summary>
        /// Caps the SDK reads in one pass. The round-robin cursor spreads larger sets of candidates
        /// across passes.
        /// </summary>
        private const int MaxReadsPerPass = 20;
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The budget is checked before each read, so one slow read can still push a pass past two
        /// seconds.
        /// </summary>
        private static readonly TimeSpan BatchBudget = TimeSpan.FromSeconds(2);

        private readonly IDeliveryJournal journal;
        private readonly IDeliveryStatusReader reader;
        private readonly IDeliveryStatusBackend backend;
        private readonly IClock clock;
        private readonly Action<string> logError;
        /// <summary>
        /// Set as soon as a pass gets past the throttle, even if the pass then fails, so a failing
        /// pass is not retried before PollInterval has elapsed.
        /// </summary>
        private DateTime? lastPollAttemptUtc;
        /// <summary>
        /// Kept between passes so the next pass starts after the last record visited rather than
        /// always at the front.
        /// </summary>
        private int roundRobinCursor;

        public DeliveryStatusPoller(
            IDeliveryJournal journal,
            IDeliveryStatusReader reader,
            IDeliveryStatusBackend backend,
            IClock clock,
            Action<string> logError)
        {
            this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.logError = logError;
        }

        public async System.Threading.Tasks.Task PollOnceAsync(System.Threading.CancellationToken cancellationToken)
        {
            DateTime nowUtc = clock.UtcNow.ToUniversalTime();
            // A call within 30 seconds of the last attempt does nothing. A clock that moved
            // backwards gives a negative difference, which also counts as too soon.
            if (lastPollAttemptUtc.HasValue && nowUtc - lastPollAttemptUtc.Value < PollInterval)
                return;
            lastPollAttemptUtc = nowUtc;

            List<DeliveryJournalRecord> candidates = new List<DeliveryJournalRecord>();
            // The first loop screens every journal record. A record that needs no read may be
            // marked as stopped instead. An error on one record is logged and does not stop the
            // loop.
            foreach (DeliveryJournalRecord record in journal.LoadAll())
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (!DeliveryStatusPolling.RequiresSdkRead(record, nowUtc))
                    {
                        StopTrackingIfNeeded(record, nowUtc);
                        continue;
                    }
                    candidates.Add(record);
                }
                catch (Exception exception) { LogError(record, exception); }
            }
            if (candidates.Count == 0)
                return;

            // Sorting by OrderId keeps positions stable between passes, so the cursor resumes at
            // the right place as long as the candidate set does not change.
            candidates = candidates.OrderBy(x => x.Command.OrderId).ToList();
            // The modulo keeps the start in range when fewer candidates remain than on the
            // previous pass.
            int start = roundRobinCursor % candidates.Count;
            int visited = 0;
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            for (int offset = 0; offset < Math.Min(MaxReadsPerPass, candidates.Count); offset++)
            {
                if (stopwatch.Elapsed >= BatchBudget)
                    break;
                DeliveryJournalRecord record = candidates[(start + offset) % candidates.Count];
                visited++;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // No status, or Unknown, is skipped without touching the journal. The record
                    // still counts as visited.
                    PluginDeliveryStatus? status = reader.TryReadStatus(record.Command.OrderId);
                    if (!status.HasValue || status.Value == PluginDeliveryStatus.Unknown)
                        continue;
                    // The time is taken after the read, so the decision and the event use the
                    // moment the status was seen.
                    DateTime occurredAt = clock.UtcNow.ToUniversalTime();
                    DeliveryStatusPollDecision decision = DeliveryStatusPolling.Decide(record, status, occurredAt);
                    if (decision == DeliveryStatusPollDecision.StopTrackingTooOld
                        || decision == DeliveryStatusPollDecision.StopTrackingTerminal)
                    {
                        StopTrackingIfNeeded(record, occurredAt);
                        continue;
                    }
                    if (decision != DeliveryStatusPollDecision.Report)
                        continue;

                    PluginDeliveryStatus value = status.Value;
                    // The sequence advances only when a status is reported. It is part of the
                    // event ID, so each report gets its own deterministic ID.
                    int nextSequence = record.DeliveryStatusSequence + 1;
                    DeliveryStatusEvent statusEvent = new DeliveryStatusEvent(
                    record.Command.BackendOrderId,
                    DeliveryEventIds.ForDeliveryStatus(record.Command.BackendOrderId, value, nextSequence),
                    value,
                    occurredAt);
                    // Reporting comes before saving. If the report throws, the journal keeps the
                    // old sequence, so the next attempt rebuilds the same event ID.
                    await backend.ReportDeliveryStatusAsync(statusEvent, cancellationToken).ConfigureAwait(false);
                    journal.Save(record.WithReportedDeliveryStatus(value.ToString(), occurredAt, clock.UtcNow, nextSequence));
                }
                catch (DeliveryEndpointUnsupportedException) { throw; }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception exception) { LogError(record, exception); }
            }
            // The cursor advances by the records visited, including skipped and failed ones. For
            // example, 30 candidates with start 25 and 20 visited gives (25 + 20) % 30 = 15. A
            // rethrown unsupported-endpoint or cancellation exception leaves the cursor unchanged,
            // because this line is not reached.
            roundRobinCursor = (start + visited) % candidates.Count;
        }

        /// <summary>
        /// Already-stopped records are left alone. Decide runs with no status, and the record is
        /// saved as stopped only on a too-old or terminal decision.
        /// </summary>
        private void StopTrackingIfNeeded(DeliveryJournalRecord record, DateTime nowUtc)
        {
            if (record.DeliveryStatusTrackingStopped)
                return;
            DeliveryStatusPollDecision decision = DeliveryStatusPolling.Decide(record, null, nowUtc);
            if (decision == DeliveryStatusPollDecision.StopTrackingTooOld
                || decision == DeliveryStatusPollDecision.StopTrackingTerminal)
                journal.Save(record.WithDeliveryStatusTrackingStopped(nowUtc));
        }

        private void LogError(DeliveryJournalRecord record, Exception exception)
        {
            if (logError == null)
                return;
            try
            {
                // Pipes become semicolons and line breaks become spaces, so the message cannot
                // break the single-line, pipe-separated key=value format. Exceptions from the
                // logger are swallowed so they cannot abort the poll pass.
                string message = (exception.Message ?? string.Empty).Replace("|", ";").Replace("\r", " ").Replace("\n", " ");
                logError("IxveZa: delivery-status order failed"
                    + "|orderId=" + record.Command.OrderId.ToString("D")
                    + "|exceptionType=" + (exception.GetType().FullName ?? exception.GetType().Name)
                    + "|exceptionMessage=" + message);
            }
            catch { }
        }
    }
}
