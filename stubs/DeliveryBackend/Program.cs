// DeliveryBackend: replacement of the IxveZa backend (see DeliveryBackendServer). The operator types on standard input.
using System;
using System.IO;
using System.Linq;

namespace DeliveryBackend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            string key = null, secret = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--key") key = args[++i];
                else if (args[i] == "--secret") secret = args[++i];
            }
            if (key == null || secret == null)
            {
                Console.WriteLine("usage: mono DeliveryBackend.exe --port 5080 --key KEY --secret SECRET");
                return 2;
            }
            using (var server = new DeliveryBackendServer(port, key, secret, line => Console.WriteLine(line)))
            {
                server.Start();
                Console.WriteLine("DeliveryBackend on http://127.0.0.1:" + port + "/; commands: queue order.json [terminalGroupId] | cancel backendOrderId [reason] [comment...] | reports | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (a.Length == 0) continue;
                    try
                    {
                        if (a[0] == "queue")
                            Console.WriteLine("queued order " + server.Queue(File.ReadAllText(a[1]), a.Length > 2 ? a[2] : null).Order["id"]);
                        else if (a[0] == "cancel")
                            Console.WriteLine("queued cancellation of " + server.QueueCancellation(Guid.Parse(a[1]), a.Length > 2 ? a[2] : "customer", a.Length > 3 ? string.Join(" ", a.Skip(3)) : null).OrderId);
                        else if (a[0] == "reports") Console.Write(server.Report());
                        else Console.WriteLine("commands: queue order.json [terminalGroupId] | cancel backendOrderId [reason] [comment...] | reports | quit");
                    }
                    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
                }
            }
            return 0;
        }
    }
}
