// Stand-in for the iikoFront API (Resto.Front.Api): reference data, organization, security and payment types.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.Data.Common
{
    public interface IReceiptPrinter { }
    public interface IPointOfSale { }

    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool AssignedToCurrentDepartment { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes { Common, DeliveryByCourier, DeliveryByClient }

    public interface ITerminalsGroup { Guid Id { get; } string Name { get; } }
    public interface ITerminal { Guid Id { get; } string Name { get; } }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        bool IsActive { get; }
    }

    public interface ICafeSession
    {
        ICashRegisterInfo CashRegister { get; }
        int Number { get; }
        DateTime OpenTime { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<Resto.Front.Api.Data.Organization.ITable> Tables { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProductScale { Guid Id { get; } }
    public interface IProductSize { Guid Id { get; } string Name { get; } }
    public interface IProductGroup { Guid Id { get; } string Name { get; } }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        decimal Price { get; }
        IProductScale Scale { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface ICity { Guid Id { get; } string Name { get; } }
    public interface IRegion { Guid Id { get; } string Name { get; } }

    public interface IStreet
    {
        Guid Id { get; }
        string Name { get; }
        ICity City { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string Phone { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, Credit, External }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool IsEnabled { get; }
        bool PrintCheque { get; }
        bool CanBeExternalProcessed { get; }
        string PaymentSystemKey { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        bool CanApplySelectively { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        IPaymentType Type { get; }
        bool IsExternal { get; }
        bool IsProcessedExternally { get; }
        bool IsPreliminary { get; }
        IPaymentItemAdditionalData AdditionalData { get; }
    }

    public interface IPaymentItemAdditionalData { }

    public enum IikoCard51SearchScope { IikoRms }

    public sealed class IikoCard51PaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string Credential { get; set; }
        public IikoCard51SearchScope SearchScope { get; set; }
    }
}
