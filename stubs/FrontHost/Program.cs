// FrontHost: stand-in for iikoFront, the POS host program. It is not iikoFront rebuilt: it holds host state in
// memory (seeded from host.json), loads plug-in assemblies and instantiates their IFrontPlugin classes as
// iikoFront does, and takes what a cashier or courier does as typed commands on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace FrontHost
{
    /// <summary>
    /// Runs a console loop that drives host state and loaded plug-ins from typed commands. Main
    /// reads optional --data and --plugin paths, loads HostState from the data file and places it
    /// in PluginContext as both Operations and Notifications, with ConsoleLog as the log. It then
    /// loads each plug-in assembly and creates every concrete class there that implements
    /// IFrontPlugin, using Activator so that non-public constructors also work. Each non-empty
    /// input line is split on spaces and passed to Execute, which finds orders by number or id and
    /// catalog items by name or id. A failing command prints an error and the loop goes on;
    /// "restart" disposes and reloads the plug-ins, and "quit" or end of input disposes them and
    /// exits.
    /// </summary>
    public sealed class ConsoleLog : ILog
    {
        private static readonly object Sync = new object();
        public void Info(string message) { Write("INFO", message); }
        public void Warn(string message) { Write("WARN", message); }
        public void Error(string message) { Write("ERROR", message); }
        private static void Write(string level, string message) { lock (Sync) Console.WriteLine("[" + level + "] " + message); }
    }

    public static class Program
    {
        private const string Help = "commands: orders | show N | new [table] | add N product [amount] | pay N paymentType [sum] | delpay N index"
            + " | close N | delete N | storno N | status N deliveryStatus | button N caption | scan N barcode | card N track | customer N client | data N key value | session open|close | restart | quit";

        public static int Main(string[] args)
        {
            string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.json");
            var pluginPaths = new List<string>();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--data") dataPath = args[++i];
                else if (args[i] == "--plugin") pluginPaths.Add(args[++i]);
            }
            var host = HostState.Load(dataPath);
            PluginContext.Operations = host;
            PluginContext.Log = new ConsoleLog();
            PluginContext.Notifications = host;
            var plugins = new List<IDisposable>();
            Start(pluginPaths, plugins);
            Console.WriteLine("[host] ready; " + Help);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0) continue;
                if (line.Trim() == "restart")
                {
                    Stop(plugins);
                    Start(pluginPaths, plugins);
                    continue;
                }
                try { Execute(host, line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { Console.WriteLine("[host] error: " + e.GetType().Name + ": " + e.Message); }
            }
            Stop(plugins);
            Console.WriteLine("[host] stopped");
            return 0;
        }

        private static void Start(List<string> pluginPaths, List<IDisposable> plugins)
        {
            foreach (var path in pluginPaths)
            {
                try { plugins.AddRange(LoadPlugins(path)); }
                catch (Exception e) { Console.WriteLine("[host] plug-in " + path + " failed to start: " + (e.InnerException ?? e).Message); }
            }
        }

        private static void Stop(List<IDisposable> plugins)
        {
            foreach (var plugin in plugins)
            {
                try { plugin.Dispose(); }
                catch (Exception e) { Console.WriteLine("[host] plug-in dispose failed: " + e.Message); }
            }
            plugins.Clear();
        }

        public static IEnumerable<IDisposable> LoadPlugins(string path)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t)))
            {
                Console.WriteLine("[host] starting plug-in " + type.FullName);
                yield return (IDisposable)Activator.CreateInstance(type, true);
            }
        }

        public static void Execute(HostState host, string[] a)
        {
            switch (a[0])
            {
                case "orders":
                    lock (host.Sync)
                        foreach (var o in host.Orders)
                            Console.WriteLine("#" + o.Number + " " + o.Status + (o is DeliveryOrder d ? " delivery " + d.DeliveryStatus : "") + " sum=" + Money(o.ResultSum) + " id=" + o.Id);
                    break;
                case "show": Show(host, OrderOf(host, a, 1)); break;
                case "new": Console.WriteLine("order #" + host.NewOrder(a.Length > 1 ? int.Parse(a[1]) : (int?)null).Number); break;
                case "add":
                    host.AddProduct(OrderOf(host, a, 1), Named(host.Data.Products, a[2]), a.Length > 3 ? Decimal(a[3]) : 1m);
                    Show(host, OrderOf(host, a, 1));
                    break;
                case "pay":
                    var payment = host.AddPayment(OrderOf(host, a, 1), Named(host.Data.PaymentTypes, a[2]), a.Length > 3 ? Decimal(a[3]) : (decimal?)null);
                    Console.WriteLine("payment " + payment.Type.Name + " " + Money(payment.Sum) + " added");
                    break;
                case "delpay":
                    var order = OrderOf(host, a, 1);
                    host.DeletePayment(order, order.PaymentList[int.Parse(a[2]) - 1]);
                    Console.WriteLine("payment deleted");
                    break;
                case "close": host.CloseOrder(OrderOf(host, a, 1)); Show(host, OrderOf(host, a, 1)); break;
                case "delete": host.DeleteOrder(OrderOf(host, a, 1), host.Cashier); Console.WriteLine("order deleted"); break;
                case "storno": host.Storno(OrderOf(host, a, 1)); Console.WriteLine("order returned"); break;
                case "status":
                    var delivery = OrderOf(host, a, 1) as DeliveryOrder ?? throw new InvalidOperationException("Not a delivery order.");
                    host.SetDeliveryStatus(delivery, (DeliveryStatus)Enum.Parse(typeof(DeliveryStatus), a[2], true));
                    Console.WriteLine("delivery #" + delivery.Number + " " + delivery.DeliveryStatus);
                    break;
                case "button": host.PressButton(OrderOf(host, a, 1), string.Join(" ", a.Skip(2))); Show(host, OrderOf(host, a, 1)); break;
                case "scan":
                case "card":
                    Console.WriteLine(a[0] + (host.Input(OrderOf(host, a, 1), a[0], string.Join(" ", a.Skip(2))) ? " taken by a plug-in" : " not handled"));
                    break;
                case "customer":
                    host.SetCustomer(OrderOf(host, a, 1), host.Data.Clients.FirstOrDefault(c => c.Phone == a[2]) ?? Named(host.Data.Clients, a[2]));
                    Console.WriteLine("customer set");
                    break;
                case "data":
                    host.AddOrderExternalData(OrderOf(host, a, 1), a[2], string.Join(" ", a.Skip(3)), true, host.Cashier);
                    Show(host, OrderOf(host, a, 1));
                    break;
                case "session":
                    if (a[1] == "open") host.OpenCafeSession(host.Cashier); else host.CloseCafeSession(host.Cashier);
                    Console.WriteLine("cafe sessions " + (host.IsAllCafeSessionsOpen() ? "open" : "closed"));
                    break;
                default: Console.WriteLine(Help); break;
            }
        }

        private static void Show(HostState host, Order o)
        {
            lock (host.Sync)
            {
                Console.WriteLine("order #" + o.Number + " " + o.Status + (o.Storned ? " (returned)" : "") + " id=" + o.Id + " sum=" + Money(o.ResultSum)
                    + (o.Cheques.Count > 0 ? " cheque=" + string.Join(",", o.Cheques) : ""));
                var d = o as DeliveryOrder;
                if (d != null)
                    Console.WriteLine("  delivery " + d.DeliveryStatus + " number=" + d.DeliveryNumber + " phone=" + d.Phone + " client=" + d.Client?.Name
                        + " street=" + d.Address?.Street?.Name + " house=" + d.Address?.House + " external=" + d.ExternalNumber + " origin=" + d.OriginName + " comment=" + d.Comment);
                foreach (var i in o.ItemList)
                    Console.WriteLine("  item " + i.Product.Name + " x" + i.Amount + " @" + Money(i.Price)
                        + string.Concat(i.ModifierList.Select(m => " +" + m.Product.Name + " x" + m.Amount)));
                foreach (var x in o.DiscountList) Console.WriteLine("  discount " + x.DiscountType.Name + " " + Money(x.Sum));
                int n = 1;
                foreach (var p in o.PaymentList)
                    Console.WriteLine("  payment " + n++ + ": " + p.Type.Name + " " + Money(p.Sum) + (p.IsExternal ? " external" : "")
                        + (p.IsProcessedExternally ? " processed" : "") + (p.IsPreliminary ? " preliminary" : "") + (p.Paid ? " paid" : ""));
                foreach (var e in o.ExternalData) Console.WriteLine("  data " + e.Key + "=" + e.Value);
            }
        }

        private static Order OrderOf(HostState host, string[] a, int index)
        {
            if (a.Length <= index) throw new ArgumentException("order number expected");
            lock (host.Sync)
                return host.Orders.FirstOrDefault(o => o.Number.ToString(CultureInfo.InvariantCulture) == a[index] || o.Id.ToString() == a[index])
                    ?? throw new ArgumentException("no order " + a[index]);
        }

        private static T Named<T>(IEnumerable<T> items, string key) where T : Named
        {
            return items.FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase) || x.Id.ToString() == key)
                ?? throw new ArgumentException("not found: " + key);
        }

        private static decimal Decimal(string value) { return decimal.Parse(value, CultureInfo.InvariantCulture); }
        private static string Money(decimal value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
