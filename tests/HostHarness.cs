/*
 * Shared plumbing for tests that run plug-ins inside FrontHost. It provides a log that keeps its
 * lines for assertions, plus helpers that load host state into the static PluginContext, pick a
 * free port, name temporary directories and wait for a condition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FrontHost;
using Resto.Front.Api;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Tests that set the host's PluginContext run one at a time.</summary>
    [CollectionDefinition("FrontHost", DisableParallelization = true)]
    public class FrontHostCollection { }

    /// <summary>
    /// Log that keeps every line in memory and echoes it to the console. Lines is locked on every
    /// access because plug-in threads may log while a test reads.
    /// </summary>
    internal sealed class CapturingLog : ILog
    {
        public readonly List<string> Lines = new List<string>();
        public void Info(string message) { Add("INFO " + message); }
        public void Warn(string message) { Add("WARN " + message); }
        public void Error(string message) { Add("ERROR " + message); }
        private void Add(string line) { lock (Lines) Lines.Add(line); Console.WriteLine(line); }
        public bool Has(string text) { lock (Lines) return Lines.Any(x => x.Contains(text)); }
        public List<string> All(string text) { lock (Lines) return Lines.Where(x => x.Contains(text)).ToList(); }
    }

    internal static class Harness
    {
        /// <summary>
        /// host.json is looked for beside the test assembly.
        /// </summary>
        public static readonly string HostJson = Path.Combine(Path.GetDirectoryName(typeof(Harness).Assembly.Location), "host.json");

        /// <summary>A fresh FrontHost state from its shipped data, set as the plug-ins' PluginContext.</summary>
        public static HostState StartHost(CapturingLog log)
        {
            var host = HostState.Load(HostJson);
            // Both settings are static and are replaced on each call, so the last host loaded is
            // the one every plug-in sees.
            PluginContext.Operations = host;
            PluginContext.Log = log;
            return host;
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose an unused port, which is read back and then
            // released for the caller to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDirectory(string name)
        {
            return Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Polls every 100 ms and throws TimeoutException once the deadline passes without the
        /// condition holding. The default deadline is 15 seconds.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in " + seconds + "s");
                Thread.Sleep(100);
            }
        }
    }
}
