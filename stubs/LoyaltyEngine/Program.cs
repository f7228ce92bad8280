// LoyaltyEngine: replacement of the Telmedex loyalty engine (see LoyaltyEngineServer).
using System;
using System.IO;

namespace LoyaltyEngine
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 3000;
            string key = null, secret = null;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine.json");
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--key") key = args[++i];
                else if (args[i] == "--secret") secret = args[++i];
                else if (args[i] == "--data") data = args[++i];
            }
            if (key == null || secret == null)
            {
                Console.WriteLine("usage: mono LoyaltyEngine.exe --port 3000 --key KEY --secret SECRET [--data engine.json]");
                return 2;
            }
            using (var server = new LoyaltyEngineServer(port, key, secret, LoyaltyEngineServer.LoadData(data), line => Console.WriteLine(line)))
            {
                server.Start();
                Console.WriteLine("LoyaltyEngine on http://127.0.0.1:" + port + "/; commands: state | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    if (line.Trim() == "state") Console.Write(server.Report());
            }
            return 0;
        }
    }
}
