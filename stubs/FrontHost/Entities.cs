// FrontHost: stand-in for iikoFront (the POS host program), not iikoFront rebuilt.
// Host entities in memory: reference data seeded from host.json, and the orders the cashier and plug-ins make.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public class Named
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }

    public sealed class TerminalsGroup : Named, ITerminalsGroup { }
    public sealed class Terminal : Named, ITerminal { }
    public sealed class ProductScale : IProductScale { public Guid Id { get; set; } }
    public sealed class ProductSize : Named, IProductSize { }
    public sealed class ProductGroup : Named, IProductGroup { }
    public sealed class City : Named, ICity { }
    public sealed class Region : Named, IRegion { }
    public sealed class CashRegister : Named, ICashRegisterInfo { public bool SessionOpen { get; set; } }
    public sealed class Credentials : ICredentials { }
    public sealed class CancelCause : Named { }

    public sealed class User : Named, IUser
    {
        public bool AssignedToCurrentDepartment { get; set; } = true;
    }

    public sealed class OrderType : Named, IOrderType
    {
        public bool IsActive { get; set; } = true;
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public sealed class Product : Named, IProduct
    {
        public bool IsActive { get; set; } = true;
        public decimal Price { get; set; }
        public Guid? ScaleId { get; set; }
        [JsonIgnore] public IProductScale Scale { get { return ScaleId.HasValue ? new ProductScale { Id = ScaleId.Value } : null; } }
    }

    public sealed class PaymentType : Named, IPaymentType
    {
        public PaymentTypeKind Kind { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool PrintCheque { get; set; }
        public bool CanBeExternalProcessed { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public sealed class DiscountType : Named, IDiscountType
    {
        public bool IsActive { get; set; } = true;
        public bool CanApplySelectively { get; set; }
    }

    public sealed class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class Section : Named, IRestaurantSection
    {
        public List<Table> Tables { get; set; } = new List<Table>();
        IReadOnlyList<ITable> IRestaurantSection.Tables { get { return Tables; } }
    }

    public sealed class Street : Named, IStreet
    {
        public Guid CityId { get; set; }
        public bool IsActive { get; set; } = true;
        [JsonIgnore] public ICity City { get; set; }
    }

    public sealed class Client : Named, IClient
    {
        public string Phone { get; set; }
    }

    public sealed class CafeSession : ICafeSession
    {
        public ICashRegisterInfo CashRegister { get; set; }
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public decimal CashSum { get; set; }
    }

    public sealed class GuestItem : Named, IOrderGuestItem { }

    public sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public IProductGroup ProductGroup { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public IProductSize Size { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public int Course { get; set; }
        public IOrderGuestItem Guest { get; set; }
        public List<ModifierItem> ModifierList { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> Modifiers { get { return ModifierList; } }
        public decimal Sum { get { return Price * Amount + ModifierList.Sum(m => m.Price * m.Amount); } }
    }

    public sealed class DiscountItem : IOrderDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public decimal Sum { get; set; }
        public bool IsSelective { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem, IPaymentDataContext
    {
        public Guid Id { get; set; }
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
        public bool IsExternal { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsPreliminary { get; set; }
        public IPaymentItemAdditionalData AdditionalData { get; set; }
        public Guid TransactionId { get; set; }
        public bool Paid { get; set; }
        public string ReportInfo { get; private set; }
        private object rollbackData;

        public void SetRollbackData(object data) { rollbackData = data; }
        public object GetRollbackData() { return rollbackData; }
        public void SetInfoForReports(string transactionId, string paymentSystemName) { ReportInfo = paymentSystemName + " " + transactionId; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public IOrderType OrderType { get; set; }
        public ITable Table { get; set; }
        public DateTime? BillTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public bool Storned { get; set; }
        public CafeSession Session { get; set; }
        public List<int> Cheques { get; } = new List<int>();
        public List<GuestItem> GuestList { get; } = new List<GuestItem>();
        public List<ProductItem> ItemList { get; } = new List<ProductItem>();
        public List<DiscountItem> DiscountList { get; } = new List<DiscountItem>();
        public List<PaymentItem> PaymentList { get; } = new List<PaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> PublicData { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public decimal ResultSum { get { return Math.Max(0m, ItemList.Sum(x => x.Sum) - DiscountList.Sum(x => x.Sum)); } }
        public IReadOnlyList<int> FiscalChequeNumbers { get { return Cheques; } }
        public IReadOnlyList<IOrderGuestItem> Guests { get { return GuestList; } }
        public IReadOnlyList<IOrderProductItem> Items { get { return ItemList; } }
        public IReadOnlyList<IOrderDiscountItem> Discounts { get { return DiscountList; } }
        public IReadOnlyList<IPaymentItem> Payments { get { return PaymentList; } }
        public IReadOnlyDictionary<string, string> PublicExternalData { get { return PublicData; } }
        public List<IClient> CustomerList { get; } = new List<IClient>();
        public IReadOnlyList<IClient> Customers { get { return CustomerList; } }
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public int? DeliveryNumber { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ExpectedDeliveryTime { get; set; }
        public int? DurationMinutes { get; set; }
        public string Phone { get; set; }
        public IClient Client { get; set; }
        public IUser Operator { get; set; }
        public DeliveryAddress Address { get; set; }
        public string Comment { get; set; }
        public string ExternalNumber { get; set; }
        public string OriginName { get; set; }
    }

    /// <summary>The host's reference data, as host.json holds it.</summary>
    public sealed class HostData
    {
        public TerminalsGroup TerminalGroup { get; set; }
        public Terminal HostTerminal { get; set; }
        public bool IsMainTerminal { get; set; } = true;
        public List<User> Users { get; set; } = new List<User>();
        public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();
        public List<ProductGroup> ProductGroups { get; set; } = new List<ProductGroup>();
        public List<ProductSize> ProductSizes { get; set; } = new List<ProductSize>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<CashRegister> CashRegisters { get; set; } = new List<CashRegister>();
        public List<City> Cities { get; set; } = new List<City>();
        public List<Region> Regions { get; set; } = new List<Region>();
        public List<Street> Streets { get; set; } = new List<Street>();
        public List<Client> Clients { get; set; } = new List<Client>();
        public List<CancelCause> CancelCauses { get; set; } = new List<CancelCause>();
    }
}
