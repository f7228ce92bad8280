/*
 * Describes and runs a check of a delivery mapping against a catalog. A MappingDiagnosticsPlan
 * holds the expected terminal group, host terminal, order type and operator user, plus the mapped
 * items with their modifiers. Run asks the IMappingCatalog about each of these in a fixed order
 * and wraps every returned MappingProbe in a MappingCheckResult tagged with a code and the ids
 * checked. MappingDiagnosticsResult then counts passes and failures to decide readiness. The plan
 * types validate their required ids when built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IxveZa.Core
{
    public sealed class MappingProbe
    {
        /// <summary>
        /// The constructor is private, so a probe can only be made through the four factories
        /// below. A null detail is stored as an empty string.
        /// </summary>
        private MappingProbe(MappingCheckStatus status, string detail)
        {
            Status = status;
            Detail = detail ?? string.Empty;
        }

        public MappingCheckStatus Status { get; }

        public string Detail { get; }

        public static MappingProbe Passed(string detail) => new MappingProbe(MappingCheckStatus.Passed, detail);
        public static MappingProbe Missing(string detail) => new MappingProbe(MappingCheckStatus.Missing, detail);
        public static MappingProbe Unusable(string detail) => new MappingProbe(MappingCheckStatus.Unusable, detail);
        public static MappingProbe Unsupported(string detail) => new MappingProbe(MappingCheckStatus.Unsupported, detail);
    }

    public sealed class MappingModifierPlan
    {
        public MappingModifierPlan(Guid productId, Guid? productGroupId)
        {
            if (productId == Guid.Empty)
                throw new ArgumentException("Modifier product ID is required.", nameof(productId));

            // Comparing a Guid? with Guid.Empty is false for null, so a missing group is allowed
            // while an explicit empty Guid is rejected.
            if (productGroupId == Guid.Empty)
                throw new ArgumentException("Modifier product group ID cannot be empty.", nameof(productGroupId));

            ProductId = productId;
            ProductGroupId = productGroupId;
        }

        public Guid ProductId { get; }

        public Guid? ProductGroupId { get; }
    }

    public sealed class MappingItemPlan
    {
        public MappingItemPlan(Guid productId, Guid? productSizeId, IEnumerable<MappingModifierPlan> modifiers)
        {
            if (productId == Guid.Empty)
                throw new ArgumentException("Product ID is required.", nameof(productId));

            // As with modifier groups, a null size passes and only an explicit empty Guid is
            // rejected.
            if (productSizeId == Guid.Empty)
                throw new ArgumentException("Product size ID cannot be empty.", nameof(productSizeId));

            // A null modifier sequence becomes an empty list. ToList copies the sequence once, so
            // later changes to the caller's collection do not reach the plan.
            var modifierList = (modifiers ?? Enumerable.Empty<MappingModifierPlan>()).ToList();
            if (modifierList.Any(x => x == null))
                throw new ArgumentException("Modifiers cannot contain null values.", nameof(modifiers));

            ProductId = productId;
            ProductSizeId = productSizeId;
            Modifiers = new ReadOnlyCollection<MappingModifierPlan>(modifierList);
        }

        public Guid ProductId { get; }

        public Guid? ProductSizeId { get; }

        public IReadOnlyList<MappingModifierPlan> Modifiers { get; }
    }

    public sealed class MappingDiagnosticsPlan
    {
        public MappingDiagnosticsPlan(
            Guid expectedTerminalGroupId,
            Guid expectedHostTerminalId,
            Guid orderTypeId,
            DeliveryOrderServiceType orderServiceType,
            Guid operatorUserId,
            IEnumerable<MappingItemPlan> items)
        {
            if (expectedTerminalGroupId == Guid.Empty)
                throw new ArgumentException("Expected terminal group ID is required.", nameof(expectedTerminalGroupId));

            if (expectedHostTerminalId == Guid.Empty)
                throw new ArgumentException("Expected host terminal ID is required.", nameof(expectedHostTerminalId));

            if (orderTypeId == Guid.Empty)
                throw new ArgumentException("Order type ID is required.", nameof(orderTypeId));

            if (operatorUserId == Guid.Empty)
                throw new ArgumentException("Operator user ID is required.", nameof(operatorUserId));

            var itemList = (items ?? Enumerable.Empty<MappingItemPlan>()).ToList();
            // Unlike modifiers, the item list may not be empty. A null items argument is treated
            // as empty and is rejected here.
            if (itemList.Count == 0)
                throw new ArgumentException("At least one mapped item is required.", nameof(items));

            if (itemList.Any(x => x == null))
                throw new ArgumentException("Mapped items cannot contain null values.", nameof(items));

            ExpectedTerminalGroupId = expectedTerminalGroupId;
            ExpectedHostTerminalId = expectedHostTerminalId;
            OrderTypeId = orderTypeId;
            OrderServiceType = orderServiceType;
            OperatorUserId = operatorUserId;
            Items = new ReadOnlyCollection<MappingItemPlan>(itemList);
        }

        public Guid ExpectedTerminalGroupId { get; }

        public Guid ExpectedHostTerminalId { get; }

        public Guid OrderTypeId { get; }

        public DeliveryOrderServiceType OrderServiceType { get; }

        public Guid OperatorUserId { get; }

        public IReadOnlyList<MappingItemPlan> Items { get; }
    }

    public sealed class MappingCheckResult
    {
        public MappingCheckResult(
            string code,
            Guid primaryId,
            Guid? relatedId,
            Guid? groupId,
            MappingProbe probe)
        {
            // Code may be any non-blank text; Run passes terminal_group, host_terminal,
            // order_type, operator_user, product, product_size_relation or modifier_relation. The
            // related and group ids may be null. The probe's status and detail are copied, so the
            // result does not hold on to the probe.
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("Check code is required.", nameof(code));

            if (primaryId == Guid.Empty)
                throw new ArgumentException("Primary ID is required.", nameof(primaryId));

            if (probe == null)
                throw new ArgumentNullException(nameof(probe));

            Code = code;
            PrimaryId = primaryId;
            RelatedId = relatedId;
            GroupId = groupId;
            Status = probe.Status;
            Detail = probe.Detail;
        }

        public string Code { get; }

        public Guid PrimaryId { get; }

        public Guid? RelatedId { get; }

        public Guid? GroupId { get; }

        public MappingCheckStatus Status { get; }

        public string Detail { get; }
    }

    public sealed class MappingDiagnosticsResult
    {
        public MappingDiagnosticsResult(IEnumerable<MappingCheckResult> checks)
        {
            // A null sequence gives an empty result, which IsMappingReady reports as not ready.
            Checks = new ReadOnlyCollection<MappingCheckResult>((checks ?? Enumerable.Empty<MappingCheckResult>()).ToList());
        }

        public IReadOnlyList<MappingCheckResult> Checks { get; }

        /// <summary>
        /// Counted afresh on each read by scanning Checks.
        /// </summary>
        public int PassedCount => Checks.Count(x => x.Status == MappingCheckStatus.Passed);

        /// <summary>
        /// Every status other than Passed counts as a failure, so Missing, Unusable and Unsupported
        /// all block readiness.
        /// </summary>
        public int FailedCount => Checks.Count - PassedCount;

        /// <summary>
        /// At least one check is required, so an empty result is never ready even though it has no
        /// failures.
        /// </summary>
        public bool IsMappingReady => Checks.Count > 0 && FailedCount == 0;
    }

    public static class MappingDiagnostics
    {
        public static MappingDiagnosticsResult Run(MappingDiagnosticsPlan plan, IMappingCatalog catalog)
        {
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));

            if (catalog == null)
                throw new ArgumentNullException(nameof(catalog));

            // The four plan-level checks come first, in this order, and each calls the catalog
            // once. An exception from the catalog ends Run with no partial result.
            var checks = new List<MappingCheckResult>
            {
                new MappingCheckResult(
                    "terminal_group",
                    plan.ExpectedTerminalGroupId,
                    null,
                    null,
                    catalog.CheckTerminalGroup(plan.ExpectedTerminalGroupId)),
                new MappingCheckResult(
                    "host_terminal",
                    plan.ExpectedHostTerminalId,
                    null,
                    null,
                    catalog.CheckHostTerminal(plan.ExpectedHostTerminalId)),
                new MappingCheckResult(
                    "order_type",
                    plan.OrderTypeId,
                    null,
                    null,
                    catalog.CheckOrderType(plan.OrderTypeId, plan.OrderServiceType)),
                new MappingCheckResult(
                    "operator_user",
                    plan.OperatorUserId,
                    null,
                    null,
                    catalog.CheckOperatorUser(plan.OperatorUserId))
            };

            // Each item adds one product check, a size relation check only when a size is set, and
            // one modifier relation check per modifier. A plan with two items, one sized with
            // three modifiers and one unsized with none, yields 4 + 5 + 1 = 10 checks.
            foreach (var item in plan.Items)
            {
                // The product check receives the size id as given, including null.
                checks.Add(new MappingCheckResult(
                    "product",
                    item.ProductId,
                    item.ProductSizeId,
                    null,
                    catalog.CheckProduct(item.ProductId, item.ProductSizeId)));

                if (item.ProductSizeId.HasValue)
                {
                    checks.Add(new MappingCheckResult(
                        "product_size_relation",
                        item.ProductId,
                        item.ProductSizeId,
                        null,
                        catalog.CheckProductSizeRelation(item.ProductId, item.ProductSizeId.Value)));
                }

                foreach (var modifier in item.Modifiers)
                {
                    checks.Add(new MappingCheckResult(
                        "modifier_relation",
                        item.ProductId,
                        modifier.ProductId,
                        modifier.ProductGroupId,
                        catalog.CheckModifierRelation(
                            item.ProductId,
                            modifier.ProductId,
                            modifier.ProductGroupId)));
                }
            }

            return new MappingDiagnosticsResult(checks);
        }
    }
}
