/*
 * Locates the plugin's JSON settings file, deserializes it with Newtonsoft.Json, and validates and
 * normalizes it into a read-only settings object. Load resolves the path by probing up to three
 * directories, reads the text and hands it to Parse, which deserializes and then calls Validate.
 * Validate checks required values, restricts the backend URL, normalizes card prefixes and hashes,
 * derives DiscountTypeGuid and IsShadowMode, and finally resolves GuestQrConfig using that mode.
 * Every failure throws, so a half-validated config is never returned. All properties have private
 * setters, so after Parse only Validate and GuestQrConfig.Resolve change them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace EldaNix
{
    /// <summary>
    /// Resto.Front.Api plugin config, loaded from telmedex-loyalty-config.json placed next to the plugin DLL.
    ///
    /// Required fields:
    ///   keyId            — public key id
    ///   secret           — HMAC secret
    ///   baseUrl          — loyalty backend, e.g. "http://localhost:3000" (HTTPS outside of loopback testing)
    ///   organizationId   — non-empty UUID of the organization
    ///
    /// Optional fields:
    ///   discountTypeId   — UUID of Resto.Front.Api DiscountType
    ///   mode             — "shadow" (default) or "live". In shadow mode we only record engine results, not actually apply discounts.
    /// </summary>
    internal sealed class PluginConfig
    {
        private const string ConfigFileName = "telmedex-loyalty-config.json";

        /// <summary>
        /// Required.Always makes Json.NET fail when the key is absent or null, and Parse turns that
        /// into an InvalidOperationException. An empty or blank string still passes here and is
        /// caught by Require in Validate.
        /// </summary>
        [JsonProperty("keyId", Required = Required.Always)]
        public string KeyId { get; private set; }

        [JsonProperty("secret", Required = Required.Always)]
        public string Secret { get; private set; }

        [JsonProperty("baseUrl", Required = Required.Always)]
        public string BaseUrl { get; private set; }

        [JsonProperty("organizationId", Required = Required.Always)]
        public string OrganizationId { get; private set; }

        [JsonProperty("discountTypeId", Required = Required.Default)]
        public string DiscountTypeId { get; private set; }

        /// <summary>
        /// Stays null unless Validate parses a non-blank discountTypeId; it is never read from JSON
        /// itself.
        /// </summary>
        [JsonIgnore]
        public Guid? DiscountTypeGuid { get; private set; }

        [JsonProperty("mode", Required = Required.Default)]
        public string Mode { get; private set; }

        [JsonProperty("shadowAutoGuestFromCustomerId", Required = Required.Default)]
        public bool ShadowAutoGuestFromCustomerId { get; private set; }

        [JsonProperty("guestQr", Required = Required.Default)]
        public GuestQrConfig GuestQr { get; private set; }

        [JsonProperty("g8ExecutorEnabled", Required = Required.Default)]
        public bool G8ExecutorEnabled { get; private set; }

        /// <summary>Requires g8ExecutorEnabled.</summary>
        [JsonProperty("g8AutoExecute", Required = Required.Default)]
        public bool G8AutoExecute { get; private set; }

        /// <summary>Non-empty GUID; required whenever the G8 executor is enabled.</summary>
        [JsonProperty("g8ApprovedRunId", Required = Required.Default)]
        public string G8ApprovedRunId { get; private set; }

        /// <summary>SHA-256 of the approved plan; required whenever the G8 executor is enabled.</summary>
        [JsonProperty("g8ApprovedPlanSha256", Required = Required.Default)]
        public string G8ApprovedPlanSha256 { get; private set; }

        /// <summary>Absolute local path to the approved plan; required whenever the G8 executor is enabled.</summary>
        [JsonProperty("g8PlanPath", Required = Required.Default)]
        public string G8PlanPath { get; private set; }

        /// <summary>Optional SHA-256; empty or 64 hex characters.</summary>
        [JsonProperty("g8RecoveryApprovedPluginSha256", Required = Required.Default)]
        public string G8RecoveryApprovedPluginSha256 { get; private set; }

        /// <summary>Requires both g8ExecutorEnabled and g8AutoExecute.</summary>
        [JsonProperty("g8CoordinatorEnabled", Required = Required.Default)]
        public bool G8CoordinatorEnabled { get; private set; }

        /// <summary>Absolute local path to the plan used by the coordinator when it is enabled.</summary>
        [JsonProperty("g8CoordinatorPlanPath", Required = Required.Default)]
        public string G8CoordinatorPlanPath { get; private set; }

        /// <summary>SHA-256 of g8CoordinatorPlanPath; required when the coordinator is enabled.</summary>
        [JsonProperty("g8CoordinatorApprovedPlanSha256", Required = Required.Default)]
        public string G8CoordinatorApprovedPlanSha256 { get; private set; }

        /// <summary>
        /// Throws FileNotFoundException before reading anything when the resolved path does not
        /// exist. Otherwise the returned config is already validated. The trace line lists keyId,
        /// baseUrl, organizationId and the resolved mode but not the secret.
        /// </summary>
        public static PluginConfig Load()
        {
            var path = ResolveConfigPath();
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    $"[EldaNix] Config file not found: {path}. " +
                    $"Create {ConfigFileName} next to EldaNix.dll. See plugin/README.md for the required format.",
                    path);
            }

            var json = File.ReadAllText(path, Encoding.UTF8);
            var config = Parse(json, path);
            Trace.TraceInformation(
                $"[EldaNix] Config loaded from {path}. keyId={config.KeyId}, baseUrl={config.BaseUrl}, orgId={config.OrganizationId}, mode={(config.IsShadowMode ? "shadow" : "live")}");
            return config;
        }

        /// <summary>
        /// Kept separate from Load so JSON text can be parsed and validated without touching the
        /// file system; configPath appears only in error messages.
        /// </summary>
        internal static PluginConfig Parse(string json, string configPath)
        {
            PluginConfig config;
            try
            {
                // MissingMemberHandling.Ignore lets unknown keys through silently, so a misspelled
                // optional key just leaves its default in place; missing required keys still fail.
                config = JsonConvert.DeserializeObject<PluginConfig>(json, new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore
                });
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(
                    $"[EldaNix] Failed to parse config file {configPath}: {ex.Message}", ex);
            }

            // DeserializeObject returns null for the JSON literal null, which would otherwise
            // reach Validate as a null reference.
            if (config == null)
            {
                throw new InvalidOperationException($"[EldaNix] Config file {configPath} is empty.");
            }

            config.Validate(configPath);
            return config;
        }

        private static string ResolveConfigPath()
        {
            // Probe order is: the directory from the assembly's CodeBase, which keeps the original
            // load location when the runtime shadow-copies assemblies; then the directory of
            // Location; then the app domain's base directory. The first one holding the file wins.
            var directories = new[]
            {
                GetAssemblyCodeBaseDirectory(),
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                AppDomain.CurrentDomain.BaseDirectory
            };

            foreach (var directory in directories)
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    continue;
                }

                var candidate = Path.Combine(directory, ConfigFileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // When no candidate has the file, the path under the first non-blank directory is
            // returned, so Load's not-found message names where the file was expected.
            var firstDirectory = directories.FirstOrDefault(directory => !string.IsNullOrWhiteSpace(directory)) ?? AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(firstDirectory, ConfigFileName);
        }

        /// <summary>
        /// Any failure, such as a CodeBase that is not a valid URI, yields null, which the probing
        /// loop skips.
        /// </summary>
        private static string GetAssemblyCodeBaseDirectory()
        {
            try
            {
                var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                if (string.IsNullOrWhiteSpace(codeBase))
                {
                    return null;
                }

                return Path.GetDirectoryName(new Uri(codeBase).LocalPath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure with an
        /// InvalidOperationException. Several steps also write normalized values back. The mode
        /// must be settled before GuestQr.Resolve at the end, because Resolve receives
        /// IsShadowMode.
        /// </summary>
        private void Validate(string configPath)
        {
            void Require(string value, string fieldName)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new InvalidOperationException(
                        $"[EldaNix] Required field '{fieldName}' is missing or empty in {configPath}.");
                }
            }

            Require(KeyId, "keyId");
            Require(Secret, "secret");
            Require(BaseUrl, "baseUrl");
            Require(OrganizationId, "organizationId");

            if (!Guid.TryParse(OrganizationId, out var orgGuid) || orgGuid == Guid.Empty)
            {
                throw new InvalidOperationException(
                    $"[EldaNix] 'organizationId' is not a non-empty UUID: {OrganizationId}");
            }

            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var baseUri))
            {
                throw new InvalidOperationException(
                    $"[EldaNix] 'baseUrl' is not a valid absolute URI: {BaseUrl}");
            }

            // The plugin only ever talks to our own backend, which is identified by the same baseUrl. A leaked
            // secret must not be forwardable over cleartext or to a redirected third host, so the URL is restricted
            // to HTTPS (plain http is tolerated only against a loopback address, i.e. a local test backend).
            var isLoopback = baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback;
            if (baseUri.Scheme != Uri.UriSchemeHttps && !isLoopback)
            {
                throw new InvalidOperationException(
                    $"[EldaNix] 'baseUrl' must use HTTPS (HTTP is allowed only for loopback testing).");
            }
            if (!string.IsNullOrEmpty(baseUri.UserInfo))
            {
                throw new InvalidOperationException("[EldaNix] 'baseUrl' must not contain embedded credentials.");
            }

            // A blank discountTypeId is allowed and leaves DiscountTypeGuid null; a non-blank one
            // must parse as a GUID.
            if (!string.IsNullOrWhiteSpace(DiscountTypeId))
            {
                if (!Guid.TryParse(DiscountTypeId, out var dtGuid))
                {
                    throw new InvalidOperationException(
                        $"[EldaNix] 'discountTypeId' is not a valid UUID: {DiscountTypeId}");
                }

                DiscountTypeGuid = dtGuid;
            }

            // Null becomes empty, entries are trimmed, blank or null ones are dropped, and
            // duplicates are removed case-sensitively: [" 1234 ", "1234", null, "", "ABCD",
            // "abcd"] becomes ["1234", "ABCD", "abcd"]. The length rule below runs after trimming,
            // so " 12 " fails as "12".
            LoyaltyCardPrefixes = (LoyaltyCardPrefixes ?? Array.Empty<string>())
                .Select(prefix => prefix?.Trim())
                .Where(prefix => !string.IsNullOrWhiteSpace(prefix))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            if (LoyaltyCardPrefixes.Any(prefix => prefix.Length < 4))
            {
                throw new InvalidOperationException("[EldaNix] every 'loyaltyCardPrefixes' value must contain at least 4 characters.");
            }

            // The gates form a chain: the coordinator needs auto-execution, and auto-execution
            // needs the executor, so enabling a later flag alone is rejected.
            if (G8AutoExecute && !G8ExecutorEnabled)
                throw new InvalidOperationException("[EldaNix] 'g8AutoExecute' requires 'g8ExecutorEnabled'.");

            if (G8CoordinatorEnabled && (!G8ExecutorEnabled || !G8AutoExecute))
                throw new InvalidOperationException("[EldaNix] G8 coordinator requires both G8 executor gates.");
            if (G8CoordinatorEnabled)
            {
                // The hash is trimmed and lower-cased before the check, and the normalized form is
                // stored back. Upper- or mixed-case hex in the file is therefore accepted and
                // later readers see lowercase; anything but exactly 64 hex characters fails.
                var normalizedPlanHash = (G8CoordinatorApprovedPlanSha256 ?? string.Empty).Trim().ToLowerInvariant();
                if (normalizedPlanHash.Length != 64 || normalizedPlanHash.Any(c => !Uri.IsHexDigit(c)))
                    throw new InvalidOperationException("[EldaNix] enabled G8 coordinator requires a 64-character approved plan SHA-256.");
                G8CoordinatorApprovedPlanSha256 = normalizedPlanHash;
                // Path.IsPathRooted accepts forms like "C:\plans\p.json" or a UNC path and rejects
                // "plans\p.json"; whether the file exists is not checked here.
                if (string.IsNullOrWhiteSpace(G8CoordinatorPlanPath) || !Path.IsPathRooted(G8CoordinatorPlanPath))
                    throw new InvalidOperationException("[EldaNix] enabled G8 coordinator requires an absolute local plan path.");
            }
            if (G8ExecutorEnabled)
            {
                // Guid.TryParse fails on null, so an absent run id is caught by the same check as
                // a malformed one.
                if (!Guid.TryParse(G8ApprovedRunId, out var approvedRunId) || approvedRunId == Guid.Empty)
                    throw new InvalidOperationException("[EldaNix] enabled G8 executor requires a non-empty 'g8ApprovedRunId'.");
                var normalizedPlanHash = (G8ApprovedPlanSha256 ?? string.Empty).Trim().ToLowerInvariant();
                if (normalizedPlanHash.Length != 64 || normalizedPlanHash.Any(c => !Uri.IsHexDigit(c)))
                    throw new InvalidOperationException("[EldaNix] enabled G8 executor requires a 64-character 'g8ApprovedPlanSha256'.");
                G8ApprovedPlanSha256 = normalizedPlanHash;
                // Unlike the plan hash, this one may be empty: blank or whitespace-only input
                // normalizes to an empty string and is stored as such, while a non-empty value
                // must be 64 hex characters.
                var normalizedPluginHash = (G8RecoveryApprovedPluginSha256 ?? string.Empty).Trim().ToLowerInvariant();
                if (normalizedPluginHash.Length != 0 && (normalizedPluginHash.Length != 64 || normalizedPluginHash.Any(c => !Uri.IsHexDigit(c))))
                    throw new InvalidOperationException("[EldaNix] 'g8RecoveryApprovedPluginSha256' must be empty or a 64-character SHA-256.");
                G8RecoveryApprovedPluginSha256 = normalizedPluginHash;
                if (string.IsNullOrWhiteSpace(G8PlanPath) || !Path.IsPathRooted(G8PlanPath))
                    throw new InvalidOperationException("[EldaNix] enabled G8 executor requires an absolute local 'g8PlanPath'.");
            }

            // Only the explicit "live" mode authorizes actually applying loyalty discounts. Everything else
            // (including an absent, empty, or unrecognized value) stays in observation-only SHADOW mode.
            var normalizedMode = (Mode ?? string.Empty).Trim();
            // Compared case-insensitively after trimming: " LIVE " selects live mode; "shadow",
            // empty and null select shadow silently; and "prod" selects shadow with a warning.
            if (string.Equals(normalizedMode, "live", StringComparison.OrdinalIgnoreCase))
            {
                IsShadowMode = false;
            }
            else
            {
                IsShadowMode = true;
                if (!string.IsNullOrEmpty(normalizedMode) && !string.Equals(normalizedMode, "shadow", StringComparison.OrdinalIgnoreCase))
                {
                    Trace.TraceWarning($"[EldaNix] Unrecognized 'mode' value \"{Mode}\" — falling back to shadow (observation-only) mode.");
                }
            }

            // A missing guestQr section is replaced by defaults, so Resolve always runs and later
            // readers never see a null GuestQr.
            GuestQr = GuestQr ?? new GuestQrConfig();
            GuestQr.Resolve(IsShadowMode);
        }

        [JsonProperty("loyaltyCardPrefixes", Required = Required.Default)]
        public string[] LoyaltyCardPrefixes { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Starts true and is set only in Validate, so unless "live" is explicitly configured the
        /// config reports shadow mode.
        /// </summary>
        [JsonIgnore]
        public bool IsShadowMode { get; private set; } = true;
    }

    internal sealed class GuestQrConfig
    {
        /// <summary>
        /// Nullable so an absent key can be told apart from an explicit false; null means the
        /// feature follows the mode in Resolve.
        /// </summary>
        [JsonProperty("enabled", Required = Required.Default)]
        public bool? Enabled { get; private set; }

        [JsonProperty("prefix", Required = Required.Default)]
        public string Prefix { get; private set; }

        [JsonProperty("createIfMissing", Required = Required.Default)]
        public bool CreateIfMissing { get; private set; } = true;

        [JsonProperty("consume", Required = Required.Default)]
        public string Consume { get; private set; }

        [JsonProperty("persistInOrder", Required = Required.Default)]
        public bool PersistInOrder { get; private set; }

        [JsonIgnore]
        public bool IsEnabled { get; private set; }

        [JsonIgnore]
        public string ConsumeMode { get; private set; } = GuestQrConsume.Auto;

        internal void Resolve(bool isShadowMode)
        {
            // With no enabled key the feature follows the mode: on in shadow, off in live. An
            // explicit true or false wins in either mode. Prefix is trimmed, with null becoming
            // empty.
            IsEnabled = Enabled ?? isShadowMode;
            Prefix = (Prefix ?? string.Empty).Trim();
            ConsumeMode = GuestQrConsume.Normalize(Consume);
            var rawMode = (Consume ?? string.Empty).Trim();
            // Warns only when a non-empty raw value differs, ignoring case, from the normalized
            // result. The normalized value is kept either way, and no exception is thrown.
            if (rawMode.Length > 0 && !string.Equals(rawMode, ConsumeMode, StringComparison.OrdinalIgnoreCase))
            {
                Trace.TraceWarning($"[EldaNix] Unrecognized 'guestQr.consume' value \"{Consume}\" — using \"auto\".");
            }
        }
    }
}
