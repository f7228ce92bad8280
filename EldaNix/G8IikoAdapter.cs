/*
 * Drives the front API to create, find, check and pay one order per run, and converts failures
 * into exceptions that tell whether a request was surely not applied, may have been applied, or
 * was refused. CreateOrder checks each approved entity, builds the order in one edit session
 * tagged with a run marker in external data, then submits it. FindOpenOrderByRun and
 * IsPastOrderWithMarker later locate the order through that marker. Item ids come from the run id,
 * so the same run always yields the same ids.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace EldaNix
{
    /// <summary>
    /// Raised when submission may or may not have created the order, so the caller cannot assume
    /// either outcome.
    /// </summary>
    internal sealed class G8CreateOutcomeUnknownException : Exception
    {
        public G8CreateOutcomeUnknownException(Exception innerException)
            : base("The G8 CreateOrder outcome is unknown.", innerException)
        {
        }
    }

    /// <summary>
    /// Raised when two or more open orders carry the same run marker.
    /// </summary>
    internal sealed class G8MarkerAmbiguousException : Exception
    {
        public G8MarkerAmbiguousException()
            : base("More than one open order has the G8 run marker.")
        {
        }
    }

    /// <summary>
    /// Raised when failure came before submission, or when submission was refused by a constraint,
    /// so no order is expected to exist.
    /// </summary>
    internal sealed class G8CreatePreflightException : Exception
    {
        public string Stage { get; }

        public G8CreatePreflightException(string stage, Exception innerException)
            : base("The G8 create preflight failed at a known pre-submit stage.", innerException)
        {
            // A blank stage is recorded as "unknown".
            Stage = string.IsNullOrWhiteSpace(stage) ? "unknown" : stage;
        }
    }

    internal sealed class G8PayOrderRejectedException : Exception
    {
        public string Code { get; }

        public G8PayOrderRejectedException(string code, Exception innerException)
            : base("The G8 PayOrder request was definitively rejected.", innerException)
        {
            // A blank code is recorded as "unknown".
            Code = string.IsNullOrWhiteSpace(code) ? "unknown" : code;
        }
    }

    internal sealed class G8IikoAdapter : IG8IikoAdapter
    {
        /// <summary>
        /// The external-data key under which the run id is stored in lowercase hyphenated form.
        /// </summary>
        internal const string RunMarkerKey = "telmedex.g8.run";
        private const string GuestName = "G8 Canary";
        private readonly IOperationService operations;

        public G8IikoAdapter(IOperationService operations)
        {
            this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
        }

        public IOrder CreateOrder(G8ExecutionPlan plan)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            ITable table;
            IOrderType orderType;
            IProduct product;
            IPaymentType accrualPayment;
            ICredentials credentials = null;
            IEditSession session = null;
            INewOrderStub orderStub = null;
            // The stage is updated before each call, so the wrapped preflight exception names the
            // last step that was started.
            string stage = "resolve_entities";
            try
            {
                stage = "get_table"; table = ResolveLocalTable(plan);
                stage = "get_order_type"; orderType = operations.GetOrderTypeById(plan.OrderType.Id);
                stage = "get_product"; product = operations.GetProductById(plan.Product.Id);
                stage = "get_payment_type"; accrualPayment = operations.GetPaymentTypeById(plan.PaymentType.Id);
                stage = "get_terminal_group"; ITerminalsGroup terminalGroup = operations.GetHostTerminalsGroup();

                stage = "validate_table";
                if (table == null || !table.IsActive)
                {
                    throw new InvalidOperationException("approved table unavailable");
                }
                stage = "validate_order_type";
                if (orderType == null || !orderType.IsActive)
                {
                    throw new InvalidOperationException("approved order type unavailable");
                }
                stage = "validate_product";
                if (product == null || !product.IsActive)
                {
                    throw new InvalidOperationException("approved product unavailable");
                }
                stage = "validate_payment";
                // The payment type must be enabled, of Cash kind and set to print a cheque.
                if (accrualPayment == null
                    || !accrualPayment.IsEnabled
                    || accrualPayment.Kind != PaymentTypeKind.Cash
                    || !accrualPayment.PrintCheque)
                {
                    throw new InvalidOperationException("approved payment unavailable");
                }
                stage = "validate_terminal_group";
                // The host terminal group must be the one named in the plan.
                if (terminalGroup == null || terminalGroup.Id != plan.TerminalGroup.Id)
                {
                    throw new InvalidOperationException("terminal group mismatch");
                }
                stage = "validate_cafe_session";
                if (!operations.IsAllCafeSessionsOpen())
                {
                    throw new InvalidOperationException("cash session is not open");
                }

                decimal quantity = plan.Product.Quantity;
                // Example: a unit price of 12050 kopecks is 120.50, and a quantity of 2 gives a
                // payment sum of 241.00.
                decimal price = plan.Product.UnitPriceKopecks / 100m;
                decimal paymentSum = quantity * price;
                // These ids are derived from the run id, so a repeated create for the same run
                // uses identical item ids.
                Guid productItemId = DeriveEntityId(plan.RunId, "product-item");
                Guid paymentItemId = DeriveEntityId(plan.RunId, "payment-item");
                Guid guestItemId = DeriveEntityId(plan.RunId, "guest-item");

                stage = "default_credentials";
                credentials = operations.GetDefaultCredentials();
                stage = "create_edit_session";
                session = operations.CreateEditSession();
                stage = "create_order_stub";
                // The order is only assembled inside the session; nothing is sent until
                // SubmitChanges.
                orderStub = session.CreateOrder(new[] { table });
                stage = "set_order_type";
                session.SetOrderType(orderType, orderStub);
                stage = "add_guest";
                INewOrderGuestItemStub guestStub = session.AddOrderGuest(guestItemId, GuestName, orderStub);
                stage = "add_product";
                session.AddOrderProductItem(
                    productItemId,
                    quantity,
                    product,
                    orderStub,
                    guestStub,
                    null,
                    OrderItemCourse.ORDER_ITEM_HAS_NO_COURSE,
                    price);
                stage = "add_marker";
                // The marker is added before submission, so any order this session creates carries
                // the run id.
                session.AddOrderExternalData(RunMarkerKey, MarkerValue(plan.RunId), true, orderStub);
                stage = "add_payment";
                session.AddPaymentItem(paymentItemId, paymentSum, null, accrualPayment, orderStub, guestStub);
            }
            catch (Exception exception)
            {
                throw new G8CreatePreflightException(stage, exception);
            }

            try
            {
                // The read-back must carry the marker. The exception thrown below is caught by the
                // general catch and reported as an unknown outcome.
                IOrder created = operations.SubmitChanges(session, credentials).Get(orderStub);
                if (created == null || !HasMarker(created, plan.RunId))
                {
                    throw new InvalidOperationException("Created order read-back is unavailable.");
                }
                return created;
            }
            catch (ConstraintViolationException exception)
            {
                throw new G8CreatePreflightException("submit_constraint_rejected", exception);
            }
            catch (Exception exception)
            {
                throw new G8CreateOutcomeUnknownException(exception);
            }
        }

        public IOrder FindOpenOrderByRun(Guid runId)
        {
            if (runId == Guid.Empty)
            {
                throw new ArgumentException("Run id is empty.", nameof(runId));
            }
            // Closed and deleted orders are skipped, and taking two is enough to tell none, one or
            // many apart.
            var matches = operations.GetOrders(false, false)
                .Where(order => order != null
                    && order.Status != OrderStatus.Closed
                    && order.Status != OrderStatus.Deleted
                    && HasMarker(order, runId))
                .Take(2)
                .ToArray();
            if (matches.Length > 1) throw new G8MarkerAmbiguousException();
            return matches.SingleOrDefault();
        }

        public bool IsPastOrderWithMarker(Guid orderId, Guid runId)
        {
            // Empty ids or a past order without external data give false instead of throwing.
            if (orderId == Guid.Empty || runId == Guid.Empty) return false;
            var pastOrder = operations.GetPastOrder(orderId);
            if (pastOrder?.PublicExternalData == null) return false;
            string value;
            return pastOrder.PublicExternalData.TryGetValue(RunMarkerKey, out value) && MarkerMatches(value, runId);
        }

        public void PayOrder(IOrder order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            try
            {
                // Only the two cash-session reasons become a rejection with a code; any other
                // exception propagates unchanged.
                operations.PayOrder(order, true, operations.GetDefaultCredentials(), null);
            }
            catch (PaymentActionFailedException exception)
                when (exception.Reason == PaymentActionFailedExceptionReason.UserHasNoActiveCashSession
                    || exception.Reason == PaymentActionFailedExceptionReason.CafeSessionDoesNotExist)
            {
                throw new G8PayOrderRejectedException("cafe_session_not_open", exception);
            }
        }

        private bool HasMarker(IOrder order, Guid runId)
        {
            return MarkerMatches(operations.TryGetOrderExternalDataByKey(order, RunMarkerKey), runId);
        }

        private static bool MarkerMatches(string value, Guid runId)
        {
            Guid parsed;
            // A null, non-GUID or different value gives false.
            return Guid.TryParse(value, out parsed) && parsed == runId;
        }

        private static string MarkerValue(Guid runId)
        {
            return runId.ToString("D");
        }

        private ITable ResolveLocalTable(G8ExecutionPlan plan)
        {
            try
            {
                // An exact id lookup is tried first; errors from it are swallowed so the number
                // match below still runs.
                ITable exact = operations.TryGetTableById(plan.Table.Id);
                if (exact != null)
                {
                    return exact;
                }
            }
            catch
            {
                // The local id can differ from the central id; a unique table number match is used below.
            }

            var matches = operations.GetHostTerminalRestaurantSections()
                .Where(section => section != null && section.Tables != null)
                .SelectMany(section => section.Tables)
                .Where(table => table != null && table.IsActive && table.Number == plan.Table.Number)
                .GroupBy(table => table.Id)
                .Select(group => group.First())
                .Take(2)
                .ToArray();
            if (matches.Length == 0)
            {
                matches = operations.GetTables()
                    .Where(table => table != null && table.IsActive && table.Number == plan.Table.Number)
                    .GroupBy(table => table.Id)
                    .Select(group => group.First())
                    .Take(2)
                    .ToArray();
            }
            // Exactly one active table with the plan's number must be found across sections or,
            // failing that, all tables.
            if (matches.Length != 1)
            {
                throw new InvalidOperationException("Local table number is missing or ambiguous.");
            }
            return matches[0];
        }

        private static Guid DeriveEntityId(Guid runId, string role)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                // Hashes "runId:role" and keeps the first 16 bytes, so each role gets a different
                // but repeatable id.
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(runId.ToString("D") + ":" + role));
            }
            var bytes = new byte[16];
            Buffer.BlockCopy(hash, 0, bytes, 0, bytes.Length);
            // The version and variant bits are set. Example: 0xA3 becomes 0x53 and 0xFF at index 8
            // becomes 0xBF. The Guid byte constructor stores the third field little-endian, so the
            // third group of the text form starts with 5.
            bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
        }
    }
}
