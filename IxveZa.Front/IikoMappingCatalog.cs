/*
 * Checks configured identifiers against what Resto.Front.Api PluginContext.Operations reports at
 * run time and turns each check into a MappingProbe. The pattern is Missing when a looked-up
 * entity is absent, Unusable when it exists but does not fit, and Passed otherwise. Unusable
 * covers a wrong id, an inactive entity, a wrong service type, an unassigned user or a size
 * mismatch. The two relation checks never return Passed: once the referenced entities are found
 * they stop at Unsupported. Several reason strings append the actual value after a semicolon, so a
 * mismatch can be read from the probe alone.
 */
using System;
using IxveZa.Core;

namespace IxveZa.Front
{
    internal sealed class IikoMappingCatalog : IMappingCatalog
    {
        public MappingProbe CheckTerminalGroup(Guid expectedTerminalGroupId)
        {
            var actual = Resto.Front.Api.PluginContext.Operations.GetHostTerminalsGroup();
            if (actual == null) return MappingProbe.Missing("host_terminal_group_not_available");
            // Only the Id is compared. An existing but different group is Unusable, and its actual
            // id is written in "D" format (hyphenated, no braces).
            if (actual.Id != expectedTerminalGroupId) return MappingProbe.Unusable("wrong_host_terminal_group;actual=" + actual.Id.ToString("D"));
            return MappingProbe.Passed("host_terminal_group_matches");
        }

        public MappingProbe CheckHostTerminal(Guid expectedHostTerminalId)
        {
            var actual = Resto.Front.Api.PluginContext.Operations.GetHostTerminal();
            if (actual == null) return MappingProbe.Missing("host_terminal_not_available");
            if (actual.Id != expectedHostTerminalId) return MappingProbe.Unusable("wrong_host_terminal;actual=" + actual.Id.ToString("D"));
            // Connectivity is asked only after the terminal id matches, so a wrong terminal is
            // reported as wrong even when it is also disconnected.
            try
            {
                var connected = Resto.Front.Api.PluginContext.Operations.IsConnectedToMainTerminal();
                return connected
                    ? MappingProbe.Passed("host_terminal_matches_and_connected")
                    : MappingProbe.Unusable("host_terminal_disconnected_from_main");
            }
            catch (InvalidOperationException exception) when (string.Equals(exception.Message, "Local terminal is main", StringComparison.OrdinalIgnoreCase))
            {
                return MappingProbe.Passed("host_terminal_matches_and_is_main");
            }
        }

        public MappingProbe CheckOrderType(Guid orderTypeId, DeliveryOrderServiceType expectedServiceType)
        {
            var orderType = Resto.Front.Api.PluginContext.Operations.TryGetOrderTypeById(orderTypeId);
            if (orderType == null) return MappingProbe.Missing("order_type_not_found");
            if (!orderType.IsActive) return MappingProbe.Unusable("order_type_inactive");
            // Maps the plugin's own service type onto the API enum. A value other than the two
            // delivery kinds is Unusable before the order type's service type is even compared.
            Resto.Front.Api.Data.Organization.OrderServiceTypes expected;
            switch (expectedServiceType)
            {
                case DeliveryOrderServiceType.DeliveryByCourier: expected = Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByCourier; break;
                case DeliveryOrderServiceType.DeliveryByClient: expected = Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByClient; break;
                default: return MappingProbe.Unusable("unsupported_expected_order_service_type");
            }
            // Enums concatenate by name, e.g.
            // wrong_order_service_type;expected=DeliveryByCourier;actual=DeliveryByClient.
            if (orderType.OrderServiceType != expected) return MappingProbe.Unusable("wrong_order_service_type;expected=" + expected + ";actual=" + orderType.OrderServiceType);
            return MappingProbe.Passed("order_type_active;service=" + orderType.OrderServiceType);
        }

        public MappingProbe CheckOperatorUser(Guid operatorUserId)
        {
            var user = Resto.Front.Api.PluginContext.Operations.TryGetUserById(operatorUserId);
            if (user == null) return MappingProbe.Missing("operator_user_not_found");
            if (!user.AssignedToCurrentDepartment) return MappingProbe.Unusable("operator_not_assigned_to_current_department");
            return MappingProbe.Passed("operator_assigned_to_current_department");
        }

        public MappingProbe CheckProduct(Guid productId, Guid? productSizeId)
        {
            var product = Resto.Front.Api.PluginContext.Operations.TryGetProductById(productId);
            if (product == null) return MappingProbe.Missing("product_not_found");
            if (!product.IsActive) return MappingProbe.Unusable("product_inactive");
            // Size and scale must agree both ways: a scaled product needs a size id, and a size id
            // needs a scaled product. For example, a null productSizeId with a non-null Scale
            // gives product_requires_size.
            if (!productSizeId.HasValue && product.Scale != null) return MappingProbe.Unusable("product_requires_size");
            if (productSizeId.HasValue && product.Scale == null) return MappingProbe.Unusable("product_has_no_size_scale");
            return MappingProbe.Passed(productSizeId.HasValue ? "product_active_with_size_scale" : "product_active_without_size_scale");
        }

        public MappingProbe CheckProductSizeRelation(Guid productId, Guid productSizeId)
        {
            // Only confirms that the size exists. Whether it belongs to the product's scale is not
            // checked, so a found size always yields Unsupported.
            var productSize = Resto.Front.Api.PluginContext.Operations.TryGetProductSizeById(productSizeId);
            if (productSize == null) return MappingProbe.Missing("product_size_not_found");
            return MappingProbe.Unsupported("product_size_relation_not_verified_by_api_v8");
        }

        public MappingProbe CheckModifierRelation(Guid productId, Guid modifierProductId, Guid? productGroupId)
        {
            var modifierProduct = Resto.Front.Api.PluginContext.Operations.TryGetProductById(modifierProductId);
            if (modifierProduct == null) return MappingProbe.Missing("modifier_product_not_found");
            if (!modifierProduct.IsActive) return MappingProbe.Unusable("modifier_product_inactive");
            // The group lookup runs only when a group id is given. A group that is not found is
            // reported as Missing, even though the modifier product itself passed.
            if (productGroupId.HasValue && Resto.Front.Api.PluginContext.Operations.TryGetProductGroupById(productGroupId.Value) == null) return MappingProbe.Missing("modifier_product_group_not_found");
            return MappingProbe.Unsupported("modifier_relation_not_verified_by_api_v8");
        }
    }
}
