/*
 * Implements the POS side of delivery intake and cancellation against the front API.
 * ResolveCheckoutPlanAsync checks which submitted payment codes, discount types, gift products and
 * fee products exist, and hands them to CheckoutPlanner. SubmitCreateOnceAsync then builds the
 * whole order in one edit session that is submitted once, including the command fingerprint and
 * the checkout from that plan. TryReadAsync reads the order back into a snapshot comparable with
 * the command, and TryReadStatus maps its delivery status. ExecuteCancellation lets
 * ExternalPaymentCancellation drive payment removal, cancellation and restore through a nested
 * port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveZa.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace IxveZa.Front
{
    /// <summary>Works on iiko delivery orders: checkout plan, create once, read back, status, cancellation.</summary>
    internal sealed class IikoDeliveryGateway : IDeliveryPosGateway, IDeliveryStatusReader
    {
        /// <summary>
        /// Copied at construction with ordinal, case-sensitive keys, so later changes to the
        /// caller's dictionary do not reach the gateway; a null input gives an empty map.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Guid> paymentTypeCodes;
        private readonly HashSet<string> iikoCard51PaymentCodes;

        public IikoDeliveryGateway(IDictionary<string, Guid> paymentTypeCodes, IEnumerable<string> iikoCard51PaymentCodes)
        {
            this.paymentTypeCodes = new Dictionary<string, Guid>(paymentTypeCodes ?? new Dictionary<string, Guid>(), StringComparer.Ordinal);
            this.iikoCard51PaymentCodes = new HashSet<string>(iikoCard51PaymentCodes ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        }

        /// <summary>
        /// Read on each access rather than cached.
        /// </summary>
        private static IOperationService Operations { get { return PluginContext.Operations; } }

        public Task<CheckoutPlan> ResolveCheckoutPlanAsync(DeliveryClaimCommand command, CancellationToken cancellationToken)
        {
            var operations = Operations;
            var codes = new Dictionary<string, CheckoutPaymentCodeResolution>(StringComparer.Ordinal);
            // The Payments list wins whenever it is not null, even when empty; the single Payment
            // is used only when Payments is null.
            var submitted = command.Payments?.Select(x => x.Code)
                ?? (command.Payment == null ? Enumerable.Empty<string>() : new[] { command.Payment.Code });
            foreach (var code in submitted)
            {
                var type = PaymentType(code);
                // Each code records whether the POS resolves it and whether that type can be
                // processed externally; a repeated code overwrites the same entry.
                codes[code] = new CheckoutPaymentCodeResolution(type != null, type != null && type.CanBeExternalProcessed);
            }
            // Only ids the POS can resolve go into these sets, so unresolvable discounts, gifts
            // and fees are left out of what the planner receives.
            var discounts = new HashSet<Guid>((command.Discounts ?? new DeliveryDiscount[0])
                .Select(x => x.DiscountTypeId).Where(id => operations.TryGetDiscountTypeById(id) != null));
            var gifts = new HashSet<Guid>((command.GiftLines ?? new DeliveryGiftLine[0])
                .Select(x => x.IikoProductId).Where(id => operations.TryGetProductById(id) != null));
            var fees = new HashSet<Guid>(command.DeliveryFeeLine == null ? new Guid[0] : new[] { command.DeliveryFeeLine.IikoProductId }
                .Where(id => operations.TryGetProductById(id) != null));
            var result = CheckoutPlanner.Build(command, codes, discounts, gifts, fees);
            // A rejection comes out as an exception carrying the planner's detail code, not as a
            // plan.
            if (result.Rejection != null) throw new CheckoutRejectedException(result.Rejection.DetailCode);
            return Task.FromResult(result.Plan);
        }

        public Task SubmitCreateOnceAsync(DeliveryClaimCommand command, string expectedFingerprint, CheckoutPlan resolvedPlan, CancellationToken cancellationToken)
        {
            var operations = Operations;
            // Every change below goes into this one session and is applied by the single
            // SubmitChanges at the end; an exception before that point skips SubmitChanges.
            var session = operations.CreateEditSession();
            // The order is created under the command's own OrderId, which TryReadAsync later reads
            // it by. A missing operator throws while this stub is being built.
            var order = session.CreateDeliveryOrder(command.OrderId, new NewDeliveryOrder
            {
                DeliveryId = command.DeliveryId,
                Number = command.DeliveryNumber,
                CreationTime = command.CreationTime,
                ExpectedDeliveryTime = command.ExpectedDeliveryTime,
                DurationMinutes = command.DurationMinutes,
                Phone = command.Phone,
                Address = ResolveAddress(command.Address),
                OrderType = operations.GetOrderTypeById(command.OrderTypeId),
                Operator = operations.TryGetUserById(command.OperatorUserId)
                    ?? throw new InvalidOperationException("Delivery operator not found: " + command.OperatorUserId.ToString("D")),
                Client = ResolveClient(session, command.Client),
                Comment = command.Comment,
                ExternalNumber = command.ExternalNumber,
                OriginName = command.OriginName
            });
            // The guest is added before the items because each product item is attached to it, and
            // modifiers are then attached to their product item.
            var guest = session.AddOrderGuest(command.Guest.Id, command.Guest.Name, order);
            foreach (var product in command.Products)
            {
                var item = session.AddOrderProductItem(product.ItemId, product.Amount, operations.GetProductById(product.ProductId), order, guest,
                    product.SizeId.HasValue ? operations.TryGetProductSizeById(product.SizeId.Value) : null, product.Course, product.PredefinedPrice);
                foreach (var modifier in product.Modifiers)
                    session.AddOrderModifierItem(modifier.ItemId, modifier.Amount, operations.GetProductById(modifier.ProductId),
                        modifier.ProductGroupId.HasValue ? operations.TryGetProductGroupById(modifier.ProductGroupId.Value) : null,
                        modifier.PredefinedPrice, order, item);
            }
            foreach (var data in command.PublicExternalData)
                session.AddOrderExternalData(data.Key, data.Value, true, order);
            // The expected fingerprint is stored on the order as public external data under the
            // command-hash key, alongside the command's own external data.
            session.AddOrderExternalData(DeliveryFingerprint.CommandHashExternalDataKey, expectedFingerprint, true, order);
            // Checkout lines are added only for a non-null plan that is marked applicable.
            if (resolvedPlan != null && resolvedPlan.IsApplicable)
                AddCheckout(session, order, guest, command, resolvedPlan);
            operations.SubmitChanges(session, operations.GetDefaultCredentials());
            // The work is synchronous, and the returned task is already complete.
            return Task.FromResult(0);
        }

        private void AddCheckout(IEditSession session, INewDeliveryOrderStub order, INewOrderGuestItemStub guest, DeliveryClaimCommand command, CheckoutPlan plan)
        {
            var operations = Operations;
            foreach (var payment in plan.Payments)
            {
                // Types are resolved again at submit time, so a code that no longer maps to a POS
                // type rejects the whole submit before SubmitChanges.
                var type = PaymentType(payment.Code) ?? throw new CheckoutRejectedException("POS_PAYMENT_TYPE_UNKNOWN");
                // The card-51 flag comes from the configured code set, and the command phone goes
                // into the additional data.
                var data = IikoPaymentAdditionalData.Create(iikoCard51PaymentCodes.Contains(payment.Code), command.Phone);
                // ExternalProcessed payments are added as external items marked as processed;
                // every other application becomes a preliminary payment.
                if (payment.Application == CheckoutPaymentApplication.ExternalProcessed)
                    session.AddExternalPaymentItem(payment.Amount, true, data, type, order);
                else
                    session.AddPreliminaryPaymentItem(payment.Amount, data, type, order);
            }
            foreach (var discount in plan.Discounts)
            {
                var type = operations.TryGetDiscountTypeById(discount.DiscountTypeId) ?? throw new CheckoutRejectedException("POS_DISCOUNT_TYPE_UNKNOWN");
                // Whether to apply the discount selectively is decided from the type's
                // CanApplySelectively flag.
                session.AddDiscount(type, discount.Sum,
                    SelectiveDiscountDecision.Decide(type.CanApplySelectively) == SelectiveDiscountApplication.ApplySelectively, order);
            }
            // Gift and fee lines are ordinary product items on the same guest, with no course and
            // the plan's predefined price.
            foreach (var gift in plan.GiftLines)
                session.AddOrderProductItem(gift.ItemId, gift.Amount, operations.GetProductById(gift.ProductId), order, guest, null,
                    OrderItemCourse.ORDER_ITEM_HAS_NO_COURSE, gift.PredefinedPrice);
            if (plan.DeliveryFee != null)
                session.AddOrderProductItem(plan.DeliveryFee.ItemId, plan.DeliveryFee.Amount, operations.GetProductById(plan.DeliveryFee.ProductId),
                    order, guest, null, OrderItemCourse.ORDER_ITEM_HAS_NO_COURSE, plan.DeliveryFee.PredefinedPrice);
        }

        private Resto.Front.Api.Data.Payments.IPaymentType PaymentType(string code)
        {
            Guid id;
            // Null when the code is not configured; otherwise whatever the POS lookup returns for
            // the mapped id.
            return paymentTypeCodes.TryGetValue(code, out id) ? Operations.TryGetPaymentTypeById(id) : null;
        }

        private static Resto.Front.Api.Data.Orders.DeliveryAddress ResolveAddress(Core.DeliveryAddress address)
        {
            if (address == null) return null;
            var operations = Operations;
            // The region is optional and is kept only when the lookup finds it; Guid.Empty below
            // means no region.
            var regionId = DeliveryAddressResolution.ResolveOptionalRegionId(address.RegionId, id => operations.TryGetRegionById(id) != null);
            var streets = operations.GetActiveStreets() ?? new IStreet[0];
            // Candidate ids are the active streets whose trimmed names equal the command's street,
            // ignoring case; DeliveryAddressResolution chooses from these and the command's street
            // id.
            var streetId = DeliveryAddressResolution.ResolveStreetId(address.StreetId, address.Street,
                streets.Where(x => string.Equals((x.Name ?? string.Empty).Trim(), (address.Street ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Id));
            // The chosen street must be one of the active streets, otherwise this throws with its
            // id.
            return new Resto.Front.Api.Data.Orders.DeliveryAddress
            {
                Line1 = address.Line1, Line2 = address.Line2,
                Region = regionId == Guid.Empty ? null : operations.TryGetRegionById(regionId),
                Street = streets.FirstOrDefault(x => x.Id == streetId)
                    ?? throw new InvalidOperationException("Delivery street not found: " + streetId.ToString("D")),
                House = address.House, Building = address.Building, Flat = address.Flat, Entrance = address.Entrance,
                Floor = address.Floor, Doorphone = address.Doorphone, Index = address.Index,
                ExternalCartographyId = address.ExternalCartographyId, AdditionalInfo = address.AdditionalInfo
            };
        }

        private static IClient ResolveClient(IEditSession session, DeliveryClient client)
        {
            var operations = Operations;
            var byId = operations.TryGetClientById(client.Id);
            // The phone search runs only when DeliveryClientResolution allows it, and the first
            // match is taken.
            var byPhone = DeliveryClientResolution.ShouldLookupByPhone(byId != null, client.Phone)
                ? (operations.SearchClientsByPhone(client.Phone) ?? new IClient[0]).FirstOrDefault() : null;
            // An existing client prefers the id match over the phone match. Otherwise a new client
            // is created in the session with the command's id, name, phone, email and birthday.
            return DeliveryClientResolution.Decide(byId != null, byPhone != null) == DeliveryClientExistence.Existing
                ? byId ?? byPhone
                : session.CreateClient(client.Id, client.Name, client.Phone, client.Email, client.Birthday);
        }

        public Task<DeliverySnapshot> TryReadAsync(DeliveryClaimCommand command, CancellationToken cancellationToken)
        {
            // A null result, or an order that is not a delivery order, gives a null snapshot.
            var order = IikoDeliveryOrderRead.TryGet(() => Operations.GetOrderById(command.OrderId)) as IDeliveryOrder;
            if (order == null) return Task.FromResult<DeliverySnapshot>(null);
            var commandItems = new HashSet<Guid>(command.Products.Select(x => x.ItemId));
            // Gift and fee product ids mark the checkout lines added by AddCheckout, which the
            // snapshot leaves out.
            var checkoutProducts = new HashSet<Guid>((command.GiftLines ?? new DeliveryGiftLine[0]).Select(x => x.IikoProductId));
            if (command.DeliveryFeeLine != null) checkoutProducts.Add(command.DeliveryFeeLine.IikoProductId);
            var guest = order.Guests.FirstOrDefault();
            // Items are kept if their id is a command item or their product is not a gift or fee
            // product. A fee product F added by AddCheckout under a new item id is dropped, while
            // a command item whose product is also F is kept. Only the first guest is reported.
            return Task.FromResult(new DeliverySnapshot(
                order.Id, order.DeliveryId, order.OrderType == null ? Guid.Empty : order.OrderType.Id,
                order.ExternalNumber, order.OriginName,
                guest == null ? Guid.Empty : guest.Id, guest == null ? null : guest.Name,
                order.Items
                    .Where(x => commandItems.Contains(x.Id) || !checkoutProducts.Contains(x.Product.Id))
                    .Select(x => new SnapshotProduct(x.Id, x.Product.Id, x.Amount,
                        x.Modifiers.Select(m => new SnapshotModifier(m.Id, m.Product.Id, m.ProductGroup == null ? (Guid?)null : m.ProductGroup.Id, m.Amount)))),
                order.PublicExternalData.Select(x => new ExternalDataItem(x.Key, x.Value))));
        }

        public PluginDeliveryStatus? TryReadStatus(Guid iikoOrderId)
        {
            var order = IikoDeliveryOrderRead.TryGet(() => Operations.GetOrderById(iikoOrderId));
            // Null means the order could not be read; an order that was read always yields a
            // status.
            return order == null ? (PluginDeliveryStatus?)null : StatusOf(order);
        }

        private static PluginDeliveryStatus StatusOf(IOrder order)
        {
            var delivery = order as IDeliveryOrder;
            PluginDeliveryStatus status;
            // Maps by enum name, so the delivery status's name must equal a PluginDeliveryStatus
            // name. Non-delivery orders and unmatched names give Unknown.
            return delivery != null && Enum.TryParse(delivery.DeliveryStatus.ToString(), out status) ? status : PluginDeliveryStatus.Unknown;
        }

        public CancellationExecutionResult ExecuteCancellation(CancellationClaim claim, Guid? cancelCauseId)
        {
            var order = IikoDeliveryOrderRead.TryGet(() => Operations.GetOrderById(claim.IikoOrderId));
            // A missing order is rejected rather than treated as already cancelled.
            if (order == null) return new CancellationExecutionResult(CancellationResult.Rejected, "ORDER_NOT_FOUND");
            // An order that is already cancelled counts as success; the rejection cases return
            // their codes without touching the order.
            switch (CancellationDecision.Decide(StatusOf(order), cancelCauseId.HasValue))
            {
                case CancellationOutcome.AlreadyCancelled: return new CancellationExecutionResult(CancellationResult.Cancelled, null);
                case CancellationOutcome.RejectNotNew: return new CancellationExecutionResult(CancellationResult.Rejected, "ORDER_NOT_NEW");
                case CancellationOutcome.RejectNoCancelCause: return new CancellationExecutionResult(CancellationResult.Rejected, "CANCEL_CAUSE_NOT_CONFIGURED");
                default:
                    // Every other outcome hands the sequence to ExternalPaymentCancellation, which
                    // works through the port below and sends its warnings to the plugin log.
                    return ExternalPaymentCancellation.Execute(
                        new CancellationPaymentPort(order, cancelCauseId.Value, claim.Comment),
                        message => PluginContext.Log.Warn(message));
            }
        }

        private sealed class CancellationPaymentPort : ICancellationPaymentPort
        {
            private readonly IOrder order;
            private readonly Guid cancelCauseId;
            private readonly string comment;
            /// <summary>
            /// Holds the payments deleted by RemoveExternalPayments so that RestoreExternalPayments
            /// can add the same ones back.
            /// </summary>
            private readonly List<IPaymentItem> removed = new List<IPaymentItem>();

            public CancellationPaymentPort(IOrder order, Guid cancelCauseId, string comment)
            {
                this.order = order;
                this.cancelCauseId = cancelCauseId;
                this.comment = comment;
            }

            public int CountExternalPayments() { return order.Payments.Count(x => x.IsExternal); }

            public void RemoveExternalPayments()
            {
                // ToList takes a snapshot before deleting, so deletions do not disturb the
                // enumeration. Each deletion is its own call with default credentials and is
                // recorded only after it returns; if one throws, earlier ones stay deleted and
                // recorded.
                foreach (var payment in order.Payments.Where(x => x.IsExternal).ToList())
                {
                    Operations.DeleteExternalPaymentItem(payment, order, Operations.GetDefaultCredentials());
                    removed.Add(payment);
                }
            }

            public CancellationExecutionResult Cancel()
            {
                try
                {
                    // Any exception becomes a Rejected result with the code sdk_error, and the log
                    // line holds only the order id and the exception type.
                    Operations.CancelDeliveryOrder(order, cancelCauseId, comment, Operations.GetDefaultCredentials());
                    return new CancellationExecutionResult(CancellationResult.Cancelled, null);
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Warn("IxveZa: delivery cancel failed|orderId=" + order.Id.ToString("D")
                        + "|exceptionType=" + exception.GetType().FullName);
                    return new CancellationExecutionResult(CancellationResult.Rejected, "sdk_error");
                }
            }

            public bool RestoreExternalPayments()
            {
                // Each payment is re-added with its original sum, external-processing flag,
                // additional data and type. The list is not cleared, and true is returned once
                // every add has returned without throwing.
                foreach (var payment in removed)
                    Operations.AddExternalPaymentItem(payment.Sum, payment.IsProcessedExternally, payment.AdditionalData, payment.Type, order, Operations.GetDefaultCredentials());
                return true;
            }
        }
    }
}
