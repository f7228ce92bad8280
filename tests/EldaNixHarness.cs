/*
 * Builds the fixture every EldaNix test uses: a FrontHost, a LoyaltyEngineServer on a free
 * loopback port, scripted dialog answers and the plug-in config file written beside the plug-in
 * assembly. The constructor sets the state directory variable before it starts the host. It starts
 * the engine before it writes the config, because the config carries the engine's port. Tests then
 * construct plug-in instances, which read that config and state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FrontHost;
using LoyaltyEngine;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Backend.Tests
{
    /// <summary>The cashier's answers to the plug-in's dialogs, in order; null cancels.</summary>
    internal sealed class ScriptedView : IViewManager
    {
        public readonly Queue<string> Answers = new Queue<string>();
        public void ChangeProgressBarMessage(string message) { }
        public string ShowInputDialog(string caption) { return Answers.Count == 0 ? null : Answers.Dequeue(); }
    }

    /// <summary>A FrontHost with the LoyaltyEngine on loopback and the EldaNix config beside EldaNix.dll.</summary>
    internal sealed class EldaNixHarness : IDisposable
    {
        /// <summary>
        /// The path is fixed by the assembly's location, so all tests share one file; Dispose
        /// deletes it.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(new Uri(typeof(global::EldaNix.EldaNix).Assembly.CodeBase).LocalPath), "telmedex-loyalty-config.json");
        public static readonly Guid Organization = new Guid("e3000000-0000-0000-0000-000000000001");
        public readonly CapturingLog Log = new CapturingLog();
        public readonly HostState Host;
        public readonly ScriptedView View = new ScriptedView();
        /// <summary>
        /// The port is picked once, so an engine restarted by StartEngine answers at the same URL
        /// the config already names.
        /// </summary>
        public readonly int Port = Harness.FreePort();
        public LoyaltyEngineServer Engine;
        public readonly string StateDirectory = Harness.TempDirectory("eldanix-state");

        public EldaNixHarness(JObject config = null)
        {
            // The plug-in keeps its journals under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", StateDirectory);
            Host = Harness.StartHost(Log);
            Host.View = View;
            // A static assignment, so the last harness built in the process is the one the plug-in
            // context sees.
            PluginContext.Notifications = Host;
            StartEngine();
            WriteConfig(config ?? new JObject());
        }

        public string EldaNixDirectory { get { return Path.Combine(StateDirectory, "Telmedex", "EldaNix"); } }

        public void StartEngine()
        {
            var previous = Engine;
            // A restart keeps the previous engine's data and operation history, so balances and
            // holds survive a simulated outage; the first start loads engine.json from beside the
            // config.
            Engine = new LoyaltyEngineServer(Port, "key", "secret", previous?.Data ?? LoyaltyEngineServer.LoadData(Path.Combine(Path.GetDirectoryName(ConfigPath), "engine.json")));
            if (previous != null) Engine.Operations.AddRange(previous.Operations);
            Engine.Start();
        }

        public void WriteConfig(JObject extra)
        {
            var config = new JObject
            {
                ["keyId"] = "key", ["secret"] = "secret", ["baseUrl"] = "http://127.0.0.1:" + Port,
                ["organizationId"] = Organization.ToString(), ["loyaltyCardPrefixes"] = new JArray("7788")
            };
            // The extra keys are merged over the credentials and engine URL; each call rebuilds
            // the base, so extras from an earlier call are not kept.
            config.Merge(extra);
            File.WriteAllText(ConfigPath, config.ToString());
        }

        public Order Order(params string[] products)
        {
            var order = Host.NewOrder(null);
            // Each named product is added once with quantity 1; a repeated name adds it again.
            foreach (var product in products) Host.AddProduct(order, Host.Data.Products.Find(p => p.Name == product), 1m);
            return order;
        }

        public PaymentType PaymentType(string name) { return Host.Data.PaymentTypes.Find(p => p.Name == name); }

        public long Balance(string guestId) { return Engine.GuestById(guestId).Balance; }

        public void Dispose()
        {
            Engine.Dispose();
            // Removing the config lets the next test start from only what its own harness writes.
            File.Delete(ConfigPath);
        }
    }
}
