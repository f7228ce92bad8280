// Stand-in for the iikoFront API (Resto.Front.Api), which no package registry serves.
// It holds only the types and members that the project's plug-ins call; stubs/FrontHost implements them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    /// <summary>Set by the host before it instantiates the plug-ins.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static ILog Log { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface INotificationService
    {
        /// <summary>An order after each change the host made to it (created, paid and closed, deleted, returned).</summary>
        IObservable<IOrder> OrderChanged { get; }

        /// <summary>A barcode scanned on an order's screen; a plug-in that consumes it sets Handled.</summary>
        IObservable<InputEventArgs> BarcodeScanned { get; }

        /// <summary>A card slid through the reader on an order's screen; a plug-in that consumes it sets Handled.</summary>
        IObservable<InputEventArgs> CardSlid { get; }
    }

    public sealed class InputEventArgs
    {
        public Guid OrderId { get; set; }
        public string Data { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>The host instantiates each public class implementing it and disposes it on shutdown.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminal GetHostTerminal();
        bool IsConnectedToMainTerminal();
        ICredentials GetDefaultCredentials();

        IOrderType TryGetOrderTypeById(Guid id);
        IOrderType GetOrderTypeById(Guid id);
        IUser TryGetUserById(Guid id);
        IProduct TryGetProductById(Guid id);
        IProduct GetProductById(Guid id);
        IProductSize TryGetProductSizeById(Guid id);
        IProductGroup TryGetProductGroupById(Guid id);
        IPaymentType TryGetPaymentTypeById(Guid id);
        IPaymentType GetPaymentTypeById(Guid id);
        IDiscountType TryGetDiscountTypeById(Guid id);
        IReadOnlyList<IStreet> GetActiveStreets();
        IRegion TryGetRegionById(Guid id);
        IClient TryGetClientById(Guid id);
        IReadOnlyList<IClient> SearchClientsByPhone(string phone);
        ITable TryGetTableById(Guid id);
        IReadOnlyList<ITable> GetTables();
        IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections();

        /// <summary>Throws InvalidOperationException when the order does not exist.</summary>
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        PastOrder GetPastOrder(Guid orderId);
        IReadOnlyList<PastOrder> GetPastOrders(ICashRegisterInfo cashRegister, DateTime from, DateTime to, bool excludeDeleted);

        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPointOfSale pointOfSale);
        void DeleteOrder(IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void CancelDeliveryOrder(IOrder order, Guid cancelCauseId, string comment, ICredentials credentials);

        bool IsAllCafeSessionsOpen();
        bool IsAllCafeSessionsClosed();
        void OpenCafeSession(ICredentials credentials);
        void CloseCafeSession(ICredentials credentials);
        IReadOnlyList<ICashRegisterInfo> GetCashRegisterInfos();
        void AddOrderExternalData(IOrder order, string key, string value, bool isPublic, ICredentials credentials);
        /// <summary>Puts the discount type on the order with this sum, replacing its earlier sum; 0 removes it.</summary>
        void SetOrderDiscount(IOrder order, IDiscountType discountType, decimal sum, ICredentials credentials);
        /// <summary>Adds a button to the cashier's order screen; disposing the result removes it.</summary>
        IDisposable AddOrderButton(string caption, Action<Guid, Resto.Front.Api.UI.IViewManager> onClick);
        /// <summary>Registers a plug-in payment system; disposing the result unregisters it.</summary>
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        decimal GetHostTerminalCafeSessionCashSum(ICafeSession session);
    }
}
