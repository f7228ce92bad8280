using System;

namespace IxveZa.Front
{
    /// <summary>The IxveZa iikoFront plug-in: starts the embedded delivery worker from ixveza-config.json.</summary>
    public sealed class IxveZaPlugin : Resto.Front.Api.IFrontPlugin
    {
        private readonly IxveZaWorkerHost worker;

        public IxveZaPlugin()
        {
            // Startup errors are logged, the partly built host is disposed, and the error is
            // rethrown, so the plug-in fails to load.
            worker = IxveZaWorkerHost.StartFromDefaultConfig();
        }

        public void Dispose()
        {
            worker.Dispose();
        }
    }
}
