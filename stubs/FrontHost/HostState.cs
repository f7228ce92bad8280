// FrontHost: stand-in for iikoFront. Implements the stand-in API (stubs/Resto.Front.Api) over host state in memory,
// and the cashier's operations that its commands and the plug-ins' tests drive.
using System;
using System.Collections.Generic;
using System.IO;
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
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class HostState : IOperationService, INotificationService
    {
        internal const string MissingEntityMessage = "CommonEntity '00000000-0000-0000-0000-000000000000' not found";
        public readonly object Sync = new object();
        public readonly HostData Data;
        public readonly List<Order> Orders = new List<Order>();
        public readonly List<PastOrder> PastOrders = new List<PastOrder>();
        public readonly Dictionary<Guid, CafeSession> Sessions = new Dictionary<Guid, CafeSession>();
        public readonly List<IPaymentProcessor> Processors = new List<IPaymentProcessor>();
        public readonly Credentials Cashier = new Credentials();
        public IViewManager View = new ConsoleView();
        private readonly Observable<IOrder> orderChanged = new Observable<IOrder>();
        public IObservable<IOrder> OrderChanged { get { return orderChanged; } }
        private readonly Observable<InputEventArgs> barcodeScanned = new Observable<InputEventArgs>();
        private readonly Observable<InputEventArgs> cardSlid = new Observable<InputEventArgs>();
        public IObservable<InputEventArgs> BarcodeScanned { get { return barcodeScanned; } }
        public IObservable<InputEventArgs> CardSlid { get { return cardSlid; } }
        private int nextNumber = 1;
        private int nextCheque = 1;
        private int nextSession = 1;

        public HostState(HostData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            foreach (var street in Data.Streets) street.City = Data.Cities.FirstOrDefault(c => c.Id == street.CityId);
            foreach (var register in Data.CashRegisters.Where(r => r.SessionOpen)) OpenSession(register);
        }

        public static HostState Load(string path)
        {
            return new HostState(JsonConvert.DeserializeObject<HostData>(File.ReadAllText(path)));
        }

        private static T Require<T>(T value) where T : class
        {
            if (value == null) throw new InvalidOperationException(MissingEntityMessage);
            return value;
        }

        public ITerminalsGroup GetHostTerminalsGroup() { return Data.TerminalGroup; }
        public ITerminal GetHostTerminal() { return Data.HostTerminal; }
        public bool IsConnectedToMainTerminal()
        {
            if (Data.IsMainTerminal) throw new InvalidOperationException("Local terminal is main");
            return true;
        }
        /// <summary>
        /// GetDefaultCredentials returns one empty Credentials object, and no method in this stub
        /// reads the credentials it is given. No operation here can fail for lack of rights, unlike
        /// iikoFront, where credentials stand for a user whose rights are checked.
        /// </summary>
        public ICredentials GetDefaultCredentials() { return Cashier; }
        public IOrderType TryGetOrderTypeById(Guid id) { return Data.OrderTypes.FirstOrDefault(x => x.Id == id); }
        public IOrderType GetOrderTypeById(Guid id) { return Require(TryGetOrderTypeById(id)); }
        public IUser TryGetUserById(Guid id) { return Data.Users.FirstOrDefault(x => x.Id == id); }
        public IProduct TryGetProductById(Guid id) { return Data.Products.FirstOrDefault(x => x.Id == id); }
        public IProduct GetProductById(Guid id) { return Require(TryGetProductById(id)); }
        public IProductSize TryGetProductSizeById(Guid id) { return Data.ProductSizes.FirstOrDefault(x => x.Id == id); }
        public IProductGroup TryGetProductGroupById(Guid id) { return Data.ProductGroups.FirstOrDefault(x => x.Id == id); }
        public IPaymentType TryGetPaymentTypeById(Guid id) { return Data.PaymentTypes.FirstOrDefault(x => x.Id == id); }
        public IPaymentType GetPaymentTypeById(Guid id) { return Require(TryGetPaymentTypeById(id)); }
        public IDiscountType TryGetDiscountTypeById(Guid id) { return Data.DiscountTypes.FirstOrDefault(x => x.Id == id); }
        public IReadOnlyList<IStreet> GetActiveStreets() { return Data.Streets.Where(x => x.IsActive).ToList(); }
        public IRegion TryGetRegionById(Guid id) { return Data.Regions.FirstOrDefault(x => x.Id == id); }
        public IClient TryGetClientById(Guid id) { lock (Sync) return Data.Clients.FirstOrDefault(x => x.Id == id); }
        public IReadOnlyList<IClient> SearchClientsByPhone(string phone)
        {
            lock (Sync) return Data.Clients.Where(x => string.Equals(x.Phone, phone, StringComparison.Ordinal)).ToList();
        }
        public ITable TryGetTableById(Guid id) { return GetTables().FirstOrDefault(x => x.Id == id); }
        public IReadOnlyList<ITable> GetTables() { return Data.Sections.SelectMany(s => s.Tables).ToList(); }
        public IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections() { return Data.Sections; }

        public IOrder GetOrderById(Guid id) { return Require(TryGetOrderById(id)); }
        public IOrder TryGetOrderById(Guid id) { lock (Sync) return Orders.FirstOrDefault(x => x.Id == id); }
        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
        {
            lock (Sync)
                return Orders.Where(x => (includeDeleted || x.Status != OrderStatus.Deleted)
                    && (includeClosed || x.Status != OrderStatus.Closed)).ToList();
        }
        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            string value;
            lock (Sync) return ((Order)order).ExternalData.TryGetValue(key, out value) ? value : null;
        }
        public PastOrder GetPastOrder(Guid orderId) { lock (Sync) return PastOrders.LastOrDefault(x => x.OrderId == orderId); }
        public IReadOnlyList<PastOrder> GetPastOrders(ICashRegisterInfo cashRegister, DateTime from, DateTime to, bool excludeDeleted)
        {
            lock (Sync)
                return PastOrders.Where(x => (cashRegister == null || x.CashRegister.Id == cashRegister.Id)
                    && x.CloseTime >= from && x.CloseTime <= to && !(excludeDeleted && x.Deleted)).ToList();
        }

        public IEditSession CreateEditSession() { return new EditSession(); }

        public IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var edit = (EditSession)session;
            lock (Sync)
            {
                foreach (var order in edit.NewOrders.Values)
                    if (Orders.Any(x => x.Id == order.Id))
                        throw new ConstraintViolationException("Order " + order.Id + " already exists.");
                foreach (var client in edit.NewClients)
                    if (!Data.Clients.Any(x => x.Id == client.Id)) Data.Clients.Add(client);
                foreach (var order in edit.NewOrders.Values)
                {
                    order.Number = nextNumber++;
                    Orders.Add(order);
                    Console.WriteLine("[host] order #" + order.Number + " created" + (order is DeliveryOrder ? " (delivery)" : ""));
                    orderChanged.Publish(order);
                }
            }
            return edit;
        }

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, IPointOfSale pointOfSale)
        {
            CloseOrder((Order)order);
        }

        public void DeleteOrder(IOrder order, ICredentials credentials)
        {
            lock (Sync)
            {
                var o = (Order)order;
                if (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted)
                    throw new InvalidOperationException("Order #" + o.Number + " is " + o.Status + " and cannot be deleted.");
                o.Status = OrderStatus.Deleted;
                o.CloseTime = DateTime.Now;
                AddPastOrder(o);
                orderChanged.Publish(o);
            }
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            if (sum < minSum || sum > maxSum) throw new ArgumentOutOfRangeException(nameof(sum));
            lock (Sync) ((PaymentItem)paymentItem).Sum = sum;
        }

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var item = new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType, IsExternal = true, IsProcessedExternally = isProcessed, AdditionalData = additionalData };
            lock (Sync) RequireOpen((Order)order).PaymentList.Add(item);
            return item;
        }

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            lock (Sync)
                if (!RequireOpen((Order)order).PaymentList.Remove((PaymentItem)paymentItem))
                    throw new InvalidOperationException("Payment item not found in order.");
        }

        public void CancelDeliveryOrder(IOrder order, Guid cancelCauseId, string comment, ICredentials credentials)
        {
            lock (Sync)
            {
                var delivery = order as DeliveryOrder ?? throw new InvalidOperationException("Order is not a delivery.");
                if (!Data.CancelCauses.Any(x => x.Id == cancelCauseId)) throw new InvalidOperationException("Cancel cause not found: " + cancelCauseId);
                if (delivery.DeliveryStatus != DeliveryStatus.Unconfirmed && delivery.DeliveryStatus != DeliveryStatus.New && delivery.DeliveryStatus != DeliveryStatus.Waiting)
                    throw new InvalidOperationException("Delivery in status " + delivery.DeliveryStatus + " cannot be cancelled.");
                if (delivery.PaymentList.Any(x => x.IsProcessedExternally))
                    throw new InvalidOperationException("Delivery has processed external payments.");
                delivery.DeliveryStatus = DeliveryStatus.Cancelled;
                delivery.Status = OrderStatus.Deleted;
                delivery.CloseTime = DateTime.Now;
                delivery.Comment = comment;
                AddPastOrder(delivery);
                Console.WriteLine("[host] delivery #" + delivery.Number + " cancelled: " + comment);
                orderChanged.Publish(delivery);
            }
        }

        public bool IsAllCafeSessionsOpen() { lock (Sync) return Data.CashRegisters.All(r => Sessions.ContainsKey(r.Id)); }
        public bool IsAllCafeSessionsClosed() { lock (Sync) return Sessions.Count == 0; }

        public void OpenCafeSession(ICredentials credentials)
        {
            lock (Sync)
            {
                if (IsAllCafeSessionsOpen()) throw new InvalidOperationException("Cafe session is already open.");
                foreach (var register in Data.CashRegisters.Where(r => !Sessions.ContainsKey(r.Id))) OpenSession(register);
            }
        }

        public void CloseCafeSession(ICredentials credentials)
        {
            lock (Sync)
            {
                if (Sessions.Count == 0) throw new InvalidOperationException("Cafe session is not open.");
                foreach (var session in Sessions.Values)
                    Console.WriteLine("[host] cafe session " + session.Number + " closed, cash " + session.CashSum);
                Sessions.Clear();
            }
        }

        public IReadOnlyList<ICashRegisterInfo> GetCashRegisterInfos() { return Data.CashRegisters; }

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister)
        {
            CafeSession session;
            lock (Sync) return Sessions.TryGetValue(cashRegister.Id, out session) ? session : null;
        }

        public decimal GetHostTerminalCafeSessionCashSum(ICafeSession session) { lock (Sync) return ((CafeSession)session).CashSum; }

        public void AddOrderExternalData(IOrder order, string key, string value, bool isPublic, ICredentials credentials)
        {
            lock (Sync)
            {
                var o = RequireOpen((Order)order);
                o.ExternalData[key] = value;
                if (isPublic) o.PublicData[key] = value;
            }
        }

        public void SetOrderDiscount(IOrder order, IDiscountType discountType, decimal sum, ICredentials credentials)
        {
            lock (Sync)
            {
                var o = RequireOpen((Order)order);
                o.DiscountList.RemoveAll(x => x.DiscountType.Id == discountType.Id);
                if (sum > 0) o.DiscountList.Add(new DiscountItem { DiscountType = discountType, Sum = sum });
            }
        }

        public readonly List<KeyValuePair<string, Action<Guid, IViewManager>>> Buttons = new List<KeyValuePair<string, Action<Guid, IViewManager>>>();

        public IDisposable AddOrderButton(string caption, Action<Guid, IViewManager> onClick)
        {
            var button = new KeyValuePair<string, Action<Guid, IViewManager>>(caption, onClick);
            lock (Sync) Buttons.Add(button);
            return new Registration(() => { lock (Sync) Buttons.Remove(button); });
        }

        /// <summary>The cashier presses a plug-in's button (caption prefix) on the order's screen.</summary>
        public void PressButton(Order order, string caption)
        {
            Action<Guid, IViewManager> onClick;
            lock (Sync)
                onClick = Buttons.FirstOrDefault(b => b.Key.StartsWith(caption, StringComparison.OrdinalIgnoreCase)).Value
                    ?? throw new ArgumentException("no button " + caption + "; buttons: " + string.Join(", ", Buttons.Select(b => b.Key)));
            onClick(order.Id, View);
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor)
        {
            lock (Sync) Processors.Add(processor);
            return new Registration(() => { lock (Sync) Processors.Remove(processor); });
        }

        private void OpenSession(CashRegister register)
        {
            Sessions[register.Id] = new CafeSession { CashRegister = register, Number = nextSession++, OpenTime = DateTime.Now };
        }

        private static Order RequireOpen(Order order)
        {
            if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
                throw new InvalidOperationException("Order #" + order.Number + " is " + order.Status + ".");
            return order;
        }

        private void AddPastOrder(Order order)
        {
            var session = order.Session ?? Sessions.Values.FirstOrDefault();
            PastOrders.Add(new PastOrder
            {
                OrderId = order.Id, Number = order.Number, Deleted = order.Status == OrderStatus.Deleted, Storned = order.Storned,
                Sum = order.ResultSum, CloseTime = order.CloseTime, FiscalChequeNumbers = order.Cheques.ToList(),
                PublicExternalData = new Dictionary<string, string>(order.PublicData),
                CashRegister = session != null ? session.CashRegister : Data.CashRegisters.FirstOrDefault(),
                CafeSessionNumber = session != null ? session.Number : 0
            });
        }

        private IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            return string.IsNullOrEmpty(type.PaymentSystemKey) ? null
                : Processors.FirstOrDefault(p => p.PaymentSystemKey == type.PaymentSystemKey);
        }

        // ---- what the cashier does (typed commands, tests) ----

        public Order NewOrder(int? tableNumber)
        {
            var session = CreateEditSession();
            var tables = tableNumber.HasValue ? GetTables().Where(t => t.Number == tableNumber.Value).Take(1) : Enumerable.Empty<ITable>();
            var stub = session.CreateOrder(tables);
            return (Order)SubmitChanges(session, Cashier).Get(stub);
        }

        public void AddProduct(Order order, Product product, decimal amount)
        {
            lock (Sync) RequireOpen(order).ItemList.Add(new ProductItem { Id = Guid.NewGuid(), Product = product, Amount = amount, Price = product.Price });
        }

        public PaymentItem AddPayment(Order order, PaymentType type, decimal? sum)
        {
            lock (Sync)
            {
                RequireOpen(order);
                var item = new PaymentItem { Id = Guid.NewGuid(), Type = type, Sum = sum ?? Math.Max(0m, order.ResultSum - order.PaymentList.Sum(p => p.Sum)) };
                var processor = ProcessorOf(type);
                if (processor != null) processor.CollectData(order.Id, type.Id, Data.Users.FirstOrDefault(), null, View, item);
                order.PaymentList.Add(item);
                try
                {
                    if (processor != null) processor.OnPaymentAdded(order, item, Data.Users.FirstOrDefault(), this, null, View, item);
                }
                catch
                {
                    order.PaymentList.Remove(item);
                    throw;
                }
                return item;
            }
        }

        public void DeletePayment(Order order, PaymentItem item)
        {
            lock (Sync)
            {
                RequireOpen(order);
                var processor = ProcessorOf(item.Type);
                if (processor != null) processor.OnPaymentDeleting(order, item, Data.Users.FirstOrDefault(), this, null, View, item);
                order.PaymentList.Remove(item);
            }
        }

        public void CloseOrder(Order order)
        {
            lock (Sync)
            {
                RequireOpen(order);
                var session = Sessions.Values.FirstOrDefault();
                if (session == null)
                    throw new PaymentActionFailedException("Кассовая смена не открыта.", PaymentActionFailedExceptionReason.CafeSessionDoesNotExist);
                if (order.PaymentList.Sum(p => p.Sum) < order.ResultSum)
                    throw new InvalidOperationException("Order #" + order.Number + " is not fully paid: " + order.PaymentList.Sum(p => p.Sum) + " of " + order.ResultSum + ".");
                var paidNow = new List<PaymentItem>();
                foreach (var item in order.PaymentList.Where(p => !p.Paid))
                {
                    var processor = ProcessorOf(item.Type);
                    if (processor != null)
                    {
                        item.TransactionId = Guid.NewGuid();
                        try { processor.Pay(item.Sum, order, item, item.TransactionId, null, Data.Users.FirstOrDefault(), this, null, View, item); }
                        catch
                        {
                            foreach (var paid in paidNow)
                            {
                                try { ProcessorOf(paid.Type).EmergencyCancelPayment(paid.Sum, order.Id, paid.Type.Id, paid.TransactionId, null, Data.Users.FirstOrDefault(), null, View, paid); paid.Paid = false; }
                                catch (Exception e) { Console.WriteLine("[host] emergency cancel failed: " + e.Message); }
                            }
                            throw;
                        }
                        paidNow.Add(item);
                    }
                    item.Paid = true;
                }
                order.Status = OrderStatus.Closed;
                order.BillTime = order.CloseTime = DateTime.Now;
                order.Cheques.Add(nextCheque++);
                order.Session = session;
                session.CashSum += order.PaymentList.Where(p => p.Type.Kind == PaymentTypeKind.Cash).Sum(p => p.Sum) - Math.Max(0m, order.PaymentList.Sum(p => p.Sum) - order.ResultSum);
                AddPastOrder(order);
                orderChanged.Publish(order);
            }
        }

        public void Storno(Order order)
        {
            lock (Sync)
            {
                if (order.Status != OrderStatus.Closed || order.Storned) throw new InvalidOperationException("Only a closed order can be returned.");
                foreach (var item in order.PaymentList)
                {
                    var processor = ProcessorOf(item.Type);
                    if (processor != null)
                        processor.ReturnPayment(item.Sum, order.Id, item.Type.Id, item.TransactionId, null, Data.Users.FirstOrDefault(), null, View, item);
                }
                order.Storned = true;
                if (order.Session != null) order.Session.CashSum -= order.PaymentList.Where(p => p.Type.Kind == PaymentTypeKind.Cash).Sum(p => p.Sum);
                var past = GetPastOrder(order.Id);
                if (past != null) past.Storned = true;
                orderChanged.Publish(order);
            }
        }

        /// <summary>A barcode scanned (kind "scan") or a card slid (kind "card") on the order's screen; true when a plug-in took it.</summary>
        public bool Input(Order order, string kind, string data)
        {
            var e = new InputEventArgs { OrderId = order.Id, Data = data };
            lock (Sync) (kind == "card" ? cardSlid : barcodeScanned).Publish(e);
            return e.Handled;
        }

        public void SetCustomer(Order order, Client client)
        {
            lock (Sync)
            {
                RequireOpen(order).CustomerList.Clear();
                order.CustomerList.Add(client);
                orderChanged.Publish(order);
            }
        }

        public void SetDeliveryStatus(DeliveryOrder order, DeliveryStatus status)
        {
            lock (Sync) order.DeliveryStatus = status;
        }
    }

    public sealed class ConsoleView : IViewManager
    {
        /// <summary>
        /// ChangeProgressBarMessage only writes the message to the console, where iikoFront shows
        /// it in a progress bar on the terminal's screen.
        /// </summary>
        public void ChangeProgressBarMessage(string message) { Console.WriteLine("[progress] " + message); }

        /// <summary>The cashier types the answer as the next input line; an empty line cancels.</summary>
        public string ShowInputDialog(string caption)
        {
            // This reads the answer from standard input, unlike iikoFront, which shows the dialog
            // on the terminal's screen. While a dialog is waiting here, that next line is taken as
            // the answer, not as a command.
            Console.WriteLine("[dialog] " + caption + " (empty line cancels):");
            var line = Console.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }
    }

    /// <summary>Undoes a registration once, when disposed.</summary>
    internal sealed class Registration : IDisposable
    {
        private Action dispose;
        public Registration(Action dispose) { this.dispose = dispose; }
        public void Dispose() { var d = dispose; dispose = null; d?.Invoke(); }
    }

    /// <summary>Delivers each published value to every subscriber.</summary>
    internal sealed class Observable<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers) observers.Add(observer);
            return new Registration(() => { lock (observers) observers.Remove(observer); });
        }

        public void Publish(T value)
        {
            IObserver<T>[] current;
            lock (observers) current = observers.ToArray();
            foreach (var observer in current) observer.OnNext(value);
        }
    }

    /// <summary>Changes collected in an edit session; they reach the host on SubmitChanges only.</summary>
    internal sealed class EditSession : IEditSession, IEditSessionResult
    {
        public readonly Dictionary<Guid, Order> NewOrders = new Dictionary<Guid, Order>();
        public readonly List<Client> NewClients = new List<Client>();

        private sealed class Stub : INewDeliveryOrderStub, INewOrderGuestItemStub, INewOrderProductItemStub
        {
            public Guid Id { get; set; }
            public ProductItem Item { get; set; }
        }

        private Order Of(INewOrderStub stub) { return NewOrders[stub.Id]; }

        public INewOrderStub CreateOrder(IEnumerable<ITable> tables)
        {
            var order = new Order { Id = Guid.NewGuid(), Table = tables?.FirstOrDefault() };
            NewOrders.Add(order.Id, order);
            return new Stub { Id = order.Id };
        }

        public INewDeliveryOrderStub CreateDeliveryOrder(Guid orderId, NewDeliveryOrder d)
        {
            NewOrders.Add(orderId, new DeliveryOrder
            {
                Id = orderId, DeliveryId = d.DeliveryId, DeliveryNumber = d.Number, CreationTime = d.CreationTime,
                ExpectedDeliveryTime = d.ExpectedDeliveryTime, DurationMinutes = d.DurationMinutes, Phone = d.Phone,
                Address = d.Address, OrderType = d.OrderType, Operator = d.Operator, Client = d.Client, Comment = d.Comment,
                ExternalNumber = d.ExternalNumber, OriginName = d.OriginName, DeliveryStatus = DeliveryStatus.New
            });
            return new Stub { Id = orderId };
        }

        public IClient CreateClient(Guid id, string name, string phone, string email, DateTime? birthday)
        {
            var client = new Client { Id = id, Name = name, Phone = phone };
            NewClients.Add(client);
            return client;
        }

        public void SetOrderType(IOrderType orderType, INewOrderStub order) { Of(order).OrderType = orderType; }

        public INewOrderGuestItemStub AddOrderGuest(Guid id, string name, INewOrderStub order)
        {
            Of(order).GuestList.Add(new GuestItem { Id = id, Name = name });
            return new Stub { Id = id };
        }

        public INewOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, INewOrderStub order, INewOrderGuestItemStub guest, IProductSize size, int course, decimal? price)
        {
            var o = Of(order);
            var item = new ProductItem
            {
                Id = id, Amount = amount, Product = product, Size = size, Course = course, Price = price ?? product.Price,
                Guest = guest == null ? null : o.GuestList.FirstOrDefault(g => g.Id == guest.Id)
            };
            o.ItemList.Add(item);
            return new Stub { Id = id, Item = item };
        }

        public void AddOrderModifierItem(Guid id, decimal amount, IProduct modifier, IProductGroup productGroup, decimal? price, INewOrderStub order, INewOrderProductItemStub parent)
        {
            ((Stub)parent).Item.ModifierList.Add(new ModifierItem { Id = id, Amount = amount, Product = modifier, ProductGroup = productGroup, Price = price ?? modifier.Price });
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, INewOrderStub order)
        {
            Of(order).ExternalData[key] = value;
            if (isPublic) Of(order).PublicData[key] = value;
        }

        public void AddPaymentItem(Guid id, decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, INewOrderStub order, INewOrderGuestItemStub guest)
        {
            Of(order).PaymentList.Add(new PaymentItem { Id = id, Sum = sum, Type = paymentType, AdditionalData = additionalData });
        }

        public void AddPreliminaryPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, INewOrderStub order)
        {
            Of(order).PaymentList.Add(new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType, AdditionalData = additionalData, IsPreliminary = true });
        }

        public void AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, INewOrderStub order)
        {
            Of(order).PaymentList.Add(new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType, AdditionalData = additionalData, IsExternal = true, IsProcessedExternally = isProcessed });
        }

        public void AddDiscount(IDiscountType discountType, decimal sum, bool selective, INewOrderStub order)
        {
            Of(order).DiscountList.Add(new DiscountItem { DiscountType = discountType, Sum = sum, IsSelective = selective });
        }

        public IOrder Get(INewOrderStub order) { return NewOrders[order.Id]; }
    }
}
