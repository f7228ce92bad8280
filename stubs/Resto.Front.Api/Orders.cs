// Stand-in for the iikoFront API (Resto.Front.Api): orders, edit sessions and exceptions.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum DeliveryStatus { Unconfirmed, New, Waiting, OnWay, Delivered, Closed, Cancelled }

    public static class OrderItemCourse
    {
        public const int ORDER_ITEM_HAS_NO_COURSE = 0;
    }

    public interface IOrderGuestItem { Guid Id { get; } string Name { get; } }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        decimal Amount { get; }
        decimal Price { get; }
    }

    public interface IOrderProductItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Amount { get; }
        decimal Price { get; }
        int Course { get; }
        IOrderGuestItem Guest { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderDiscountItem
    {
        IDiscountType DiscountType { get; }
        decimal Sum { get; }
        bool IsSelective { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        decimal ResultSum { get; }
        DateTime? BillTime { get; }
        DateTime? CloseTime { get; }
        IReadOnlyList<int> FiscalChequeNumbers { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderProductItem> Items { get; }
        IReadOnlyList<IOrderDiscountItem> Discounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyDictionary<string, string> PublicExternalData { get; }
        IReadOnlyList<IClient> Customers { get; }
    }

    public sealed class DeliveryAddress
    {
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public IRegion Region { get; set; }
        public IStreet Street { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
        public string Flat { get; set; }
        public string Entrance { get; set; }
        public string Floor { get; set; }
        public string Doorphone { get; set; }
        public string Index { get; set; }
        public string ExternalCartographyId { get; set; }
        public string AdditionalInfo { get; set; }
    }

    /// <summary>What a new delivery order carries besides its items and payments.</summary>
    public sealed class NewDeliveryOrder
    {
        public Guid DeliveryId { get; set; }
        public int? Number { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ExpectedDeliveryTime { get; set; }
        public int? DurationMinutes { get; set; }
        public string Phone { get; set; }
        public DeliveryAddress Address { get; set; }
        public IOrderType OrderType { get; set; }
        public IUser Operator { get; set; }
        public IClient Client { get; set; }
        public string Comment { get; set; }
        public string ExternalNumber { get; set; }
        public string OriginName { get; set; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        DeliveryStatus DeliveryStatus { get; }
        int? DeliveryNumber { get; }
        string Phone { get; }
        IClient Client { get; }
        DeliveryAddress Address { get; }
        string Comment { get; }
        string ExternalNumber { get; }
        string OriginName { get; }
    }

    /// <summary>A closed or deleted order as the host keeps it.</summary>
    public sealed class PastOrder
    {
        public Guid OrderId { get; set; }
        public int Number { get; set; }
        public bool Deleted { get; set; }
        public bool Storned { get; set; }
        public decimal Sum { get; set; }
        public DateTime? CloseTime { get; set; }
        public IReadOnlyList<int> FiscalChequeNumbers { get; set; }
        public IReadOnlyDictionary<string, string> PublicExternalData { get; set; }
        public ICashRegisterInfo CashRegister { get; set; }
        public int CafeSessionNumber { get; set; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface INewOrderStub { Guid Id { get; } }
    public interface INewDeliveryOrderStub : INewOrderStub { }
    public interface INewOrderGuestItemStub { Guid Id { get; } }
    public interface INewOrderProductItemStub { Guid Id { get; } }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Collects changes; nothing reaches the host before SubmitChanges.</summary>
    public interface IEditSession
    {
        INewOrderStub CreateOrder(IEnumerable<ITable> tables);
        INewDeliveryOrderStub CreateDeliveryOrder(Guid orderId, NewDeliveryOrder delivery);
        IClient CreateClient(Guid id, string name, string phone, string email, DateTime? birthday);
        void SetOrderType(IOrderType orderType, INewOrderStub order);
        INewOrderGuestItemStub AddOrderGuest(Guid id, string name, INewOrderStub order);
        INewOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, INewOrderStub order, INewOrderGuestItemStub guest, IProductSize size, int course, decimal? price);
        void AddOrderModifierItem(Guid id, decimal amount, IProduct modifier, IProductGroup productGroup, decimal? price, INewOrderStub order, INewOrderProductItemStub parent);
        void AddOrderExternalData(string key, string value, bool isPublic, INewOrderStub order);
        void AddPaymentItem(Guid id, decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, INewOrderStub order, INewOrderGuestItemStub guest);
        void AddPreliminaryPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, INewOrderStub order);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, INewOrderStub order);
        void AddDiscount(IDiscountType discountType, decimal sum, bool selective, INewOrderStub order);
    }

    public interface IEditSessionResult
    {
        IOrder Get(INewOrderStub order);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public enum PaymentActionFailedExceptionReason { Unknown, UserHasNoActiveCashSession, CafeSessionDoesNotExist }

    public sealed class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Payment action cancelled.") { }
    }

    public sealed class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool isTransient)
            : this(message, PaymentActionFailedExceptionReason.Unknown) { }

        public PaymentActionFailedException(string message, PaymentActionFailedExceptionReason reason) : base(message)
        {
            Reason = reason;
        }

        public PaymentActionFailedExceptionReason Reason { get; }
    }

    public sealed class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message) { }
    }
}
