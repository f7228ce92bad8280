/*
 * Loads plugin settings from a JSON file beside the assembly, then normalizes and validates them
 * according to the startup mode. Load parses the file with duplicate property names rejected.
 * NormalizeAndValidate then fills a null Diagnostics, checks the payment codes and asks
 * PluginStartupModeResolver for the mode. Disabled mode returns after the payment checks.
 * Diagnostics mode also needs terminal ids and a valid diagnostics block. Full mode further needs
 * a backend on the same terminal group, bounded intervals and a journal directory. The diagnostics
 * classes validate themselves and convert into Core plan types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxveZa.Core;

namespace IxveZa.Front
{
    internal sealed class PluginConfig
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Defaults apply when the JSON omits a property or no file exists. PollSeconds and
        /// StreetSyncHours are range-checked only in full mode.
        /// </summary>
        public int PollSeconds { get; set; } = 5;
        public Guid HostTerminalGroupId { get; set; }
        public Guid HostTerminalId { get; set; }
        public MappingDiagnosticsConfig Diagnostics { get; set; }
        public Infrastructure.DeliveryBackendOptions Backend { get; set; }
        /// <summary>
        /// Ordinal comparer, so payment codes are case-sensitive. NormalizeAndValidate replaces
        /// whatever arrives here with a newly built ordinal dictionary.
        /// </summary>
        public Dictionary<string, Guid> PaymentTypeCodes { get; set; } = new Dictionary<string, Guid>(StringComparer.Ordinal);
        public List<string> IikoCard51PaymentCodes { get; set; } = new List<string>();
        public int StreetSyncHours { get; set; } = 6;
        public string JournalDirectory { get; set; }
        public Guid ApprovedConstraintCourseRecoveryOrderId { get; set; }
        public Guid CancelCauseId { get; set; }

        public static PluginConfig Load()
        {
            // Looks for ixveza-config.json beside the plugin assembly, and falls back to the app
            // domain base directory when the assembly location gives no directory.
            var dir = Path.GetDirectoryName(typeof(PluginConfig).Assembly.Location);
            if (string.IsNullOrWhiteSpace(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(dir, "ixveza-config.json");
            // A missing file is not an error: an all-default config is validated. It passes only
            // if the resolved mode is disabled, because every other mode requires non-empty
            // terminal ids.
            if (!File.Exists(path)) return NormalizeAndValidate(new PluginConfig());
            // Parsing through JObject with DuplicatePropertyNameHandling.Error makes a repeated
            // key throw instead of the last value silently winning.
            var settings = new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error };
            var config = JObject.Parse(File.ReadAllText(path), settings).ToObject<PluginConfig>();
            if (config == null) throw new InvalidOperationException("IxveZaFront configuration is empty.");
            return NormalizeAndValidate(config);
        }

        internal static PluginConfig NormalizeAndValidate(PluginConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            // Diagnostics is non-null from here on, so the mode resolver below can read
            // Diagnostics.Enabled.
            config.Diagnostics = config.Diagnostics ?? new MappingDiagnosticsConfig();
            var paymentTypeCodes = config.PaymentTypeCodes ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
            var normalizedPaymentTypeCodes = new Dictionary<string, Guid>(StringComparer.Ordinal);
            // Copies entry by entry into the ordinal dictionary, rejecting blank keys, Guid.Empty
            // values and repeated keys.
            foreach (var pair in paymentTypeCodes)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                    throw new InvalidOperationException("PaymentTypeCodes keys must be non-empty.");
                if (pair.Value == Guid.Empty)
                    throw new InvalidOperationException("PaymentTypeCodes values must be non-empty UUIDs.");
                if (normalizedPaymentTypeCodes.ContainsKey(pair.Key))
                    throw new InvalidOperationException("PaymentTypeCodes keys must be unique.");
                normalizedPaymentTypeCodes.Add(pair.Key, pair.Value);
            }
            config.PaymentTypeCodes = normalizedPaymentTypeCodes;

            var iikoCard51Codes = config.IikoCard51PaymentCodes ?? new List<string>();
            // Every iikoCard51 code must be a non-blank key of the validated PaymentTypeCodes,
            // compared ordinally. Duplicates are then collapsed, e.g. ["A","A"] becomes ["A"].
            if (iikoCard51Codes.Any(code => string.IsNullOrWhiteSpace(code) || !normalizedPaymentTypeCodes.ContainsKey(code)))
                throw new InvalidOperationException("IikoCard51PaymentCodes must reference configured payment codes.");
            config.IikoCard51PaymentCodes = iikoCard51Codes.Distinct(StringComparer.Ordinal).ToList();

            // Everything below depends on the mode. In disabled mode only the payment checks above
            // apply, and the terminal ids may stay empty.
            var mode = PluginStartupModeResolver.Resolve(config.Enabled, config.Diagnostics.Enabled);
            if (mode == PluginStartupMode.Disabled) return config;
            if (config.HostTerminalGroupId == Guid.Empty) throw new InvalidOperationException("HostTerminalGroupId is required outside disabled mode.");
            if (config.HostTerminalId == Guid.Empty) throw new InvalidOperationException("HostTerminalId is required outside disabled mode.");
            // Diagnostics mode checks only the terminal ids and the diagnostics block. Backend,
            // interval and journal settings are neither checked nor defaulted.
            if (mode == PluginStartupMode.Diagnostics)
            {
                config.Diagnostics.Validate();
                return config;
            }
            // A present backend reports its own validation errors first; a null backend skips that
            // call and then fails on the next line.
            config.Backend?.Validate();
            if (config.Backend == null) throw new InvalidOperationException("Backend configuration is required.");
            Guid backendGroupId;
            // The backend's terminal group is text that must parse as a GUID equal to
            // HostTerminalGroupId. Because GUIDs are compared rather than strings, letter case and
            // braces in the text do not matter.
            if (!Guid.TryParse(config.Backend.TerminalGroupId, out backendGroupId) || backendGroupId != config.HostTerminalGroupId)
                throw new InvalidOperationException("Backend.TerminalGroupId must exactly match HostTerminalGroupId.");
            // StreetSyncHours uses the same 1..168 bound that StreetSyncRunner enforces in its
            // constructor, so a config that passes here cannot make that constructor throw.
            if (config.PollSeconds < 1 || config.PollSeconds > 300) throw new InvalidOperationException("PollSeconds must be 1..300.");
            if (config.StreetSyncHours < 1 || config.StreetSyncHours > 168) throw new InvalidOperationException("StreetSyncHours must be 1..168.");
            // A blank journal directory defaults to a journal folder under the common application
            // data folder.
            if (string.IsNullOrWhiteSpace(config.JournalDirectory))
                config.JournalDirectory = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "Telmedex", "IxveZaFront", "journal");
            return config;
        }
    }

    /// <summary>
    /// Diagnostics settings. OrderServiceType is kept as text and parsed, ignoring case, only by
    /// Validate and ToPlan.
    /// </summary>
    internal sealed class MappingDiagnosticsConfig
    {
        public bool Enabled { get; set; }
        public Guid OrderTypeId { get; set; }
        public Guid OperatorUserId { get; set; }
        public string OrderServiceType { get; set; } = "DeliveryByCourier";
        public List<MappingDiagnosticsItemConfig> Items { get; set; } = new List<MappingDiagnosticsItemConfig>();

        public void Validate()
        {
            // Items is made non-null before the Enabled check, so it is non-null after any
            // Validate call, even for a disabled block.
            if (Items == null)
                Items = new List<MappingDiagnosticsItemConfig>();
            // A disabled block skips all required-field checks.
            if (!Enabled) return;
            if (OrderTypeId == Guid.Empty) throw new InvalidOperationException("Diagnostics orderTypeId is required.");
            if (OperatorUserId == Guid.Empty) throw new InvalidOperationException("Diagnostics operatorUserId is required.");
            DeliveryOrderServiceType parsedType;
            if (!TryParseOrderServiceType(OrderServiceType, out parsedType)) throw new InvalidOperationException("Diagnostics orderServiceType must be DeliveryByCourier or DeliveryByClient.");
            // An enabled block needs at least one item. Nulls are rejected before the loop, so
            // item.Validate is never called on a null entry.
            if (Items.Count == 0) throw new InvalidOperationException("Diagnostics requires at least one item.");
            if (Items.Any(x => x == null)) throw new InvalidOperationException("Diagnostics items cannot contain null values.");
            foreach (var item in Items) item.Validate();
        }

        public MappingDiagnosticsPlan ToPlan(Guid expectedTerminalGroupId, Guid expectedHostTerminalId)
        {
            DeliveryOrderServiceType serviceType;
            // Parses again rather than relying on Validate, so a bad service type throws here even
            // if Validate was never called.
            if (!TryParseOrderServiceType(OrderServiceType, out serviceType)) throw new InvalidOperationException("Diagnostics orderServiceType is invalid.");
            return new MappingDiagnosticsPlan(expectedTerminalGroupId, expectedHostTerminalId, OrderTypeId, serviceType, OperatorUserId,
                Items.Select(x => x.ToPlan()));
        }

        private static bool TryParseOrderServiceType(string value, out DeliveryOrderServiceType serviceType)
        {
            if (string.Equals(value, "DeliveryByCourier", StringComparison.OrdinalIgnoreCase))
            {
                serviceType = DeliveryOrderServiceType.DeliveryByCourier;
                return true;
            }
            if (string.Equals(value, "DeliveryByClient", StringComparison.OrdinalIgnoreCase))
            {
                serviceType = DeliveryOrderServiceType.DeliveryByClient;
                return true;
            }
            // The out value is set only to satisfy the out rule. Both callers throw whenever this
            // returns false.
            serviceType = DeliveryOrderServiceType.DeliveryByCourier;
            return false;
        }
    }

    internal sealed class MappingDiagnosticsItemConfig
    {
        public Guid ProductId { get; set; }
        public Guid? ProductSizeId { get; set; }
        public List<MappingDiagnosticsModifierConfig> Modifiers { get; set; } = new List<MappingDiagnosticsModifierConfig>();

        public void Validate()
        {
            // Modifiers is made non-null so ToPlan can enumerate it.
            if (Modifiers == null) Modifiers = new List<MappingDiagnosticsModifierConfig>();
            if (ProductId == Guid.Empty) throw new InvalidOperationException("Diagnostics item productId is required.");
            // Nullable comparison: an absent ProductSizeId (null) passes, but an explicit
            // Guid.Empty is rejected. The same rule applies to ProductGroupId below.
            if (ProductSizeId == Guid.Empty) throw new InvalidOperationException("Diagnostics item productSizeId cannot be empty.");
            if (Modifiers.Any(x => x == null)) throw new InvalidOperationException("Diagnostics modifiers cannot contain null values.");
            foreach (var modifier in Modifiers) modifier.Validate();
        }

        public MappingItemPlan ToPlan()
        {
            return new MappingItemPlan(ProductId, ProductSizeId, Modifiers.Select(x => x.ToPlan()));
        }
    }

    internal sealed class MappingDiagnosticsModifierConfig
    {
        public Guid ProductId { get; set; }
        public Guid? ProductGroupId { get; set; }

        public void Validate()
        {
            if (ProductId == Guid.Empty) throw new InvalidOperationException("Diagnostics modifier productId is required.");
            if (ProductGroupId == Guid.Empty) throw new InvalidOperationException("Diagnostics modifier productGroupId cannot be empty.");
        }

        public MappingModifierPlan ToPlan()
        {
            return new MappingModifierPlan(ProductId, ProductGroupId);
        }
    }
}
