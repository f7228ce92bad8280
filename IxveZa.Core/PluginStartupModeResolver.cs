/*
 * Maps the active and diagnostics switches to a startup mode: diagnostics alone gives Diagnostics,
 * active alone gives Active, neither gives Disabled, and both together throw
 * InvalidOperationException.
 */
using System;

namespace IxveZa.Core
{
    public static class PluginStartupModeResolver
    {
        public static PluginStartupMode Resolve(bool activeEnabled, bool diagnosticsEnabled)
        {
            if (activeEnabled && diagnosticsEnabled)
                throw new InvalidOperationException("Active polling and read-only diagnostics are mutually exclusive.");

            if (diagnosticsEnabled)
                return PluginStartupMode.Diagnostics;

            return activeEnabled ? PluginStartupMode.Active : PluginStartupMode.Disabled;
        }
    }
}
