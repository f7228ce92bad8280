/*
 * Defines the saved state names and record shapes for the G8 journals, the DPAPI protector for
 * journal bytes, and the two approved plan files with their loaders. Each loader reads its file
 * through ReadApproved, which refuses it unless its SHA-256 matches the configured approved hash.
 * The loader then checks the run id against g8ApprovedRunId and the required fields before
 * stamping the computed hash on the plan. Hash text is compared with FixedEquals after the
 * approved value is trimmed and lowercased.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace EldaNix
{
    /// <summary>
    /// These strings are what the journal stores as State, so changing one leaves existing records
    /// falling to the executor switch's default.
    /// </summary>
    internal static class G8ExecutionStates
    {
        public const string Prepared = "prepared";
        public const string CreateSending = "create_sending";
        public const string Created = "created";
        public const string CloseSending = "close_sending";
        public const string Closed = "closed";
        public const string AccrueSending = "accrue_sending";
        public const string Verified = "verified";
        public const string Unknown = "unknown";
        public const string FailedFinal = "failed_final";

        /// <summary>
        /// Unknown is not terminal, so RunOnce can still move it forward through ResolveUnknown on
        /// a later call.
        /// </summary>
        public static bool IsTerminal(string state) => state == Verified || state == FailedFinal;
    }

    internal sealed class G8ExecutionRecord
    {
        public long Sequence { get; set; }
        public Guid RunId { get; set; }
        public string PlanSha256 { get; set; }
        public string State { get; set; }
        public Guid OrderId { get; set; }
        /// <summary>
        /// True once the pay intent has been saved, even if the payment call itself never ran.
        /// </summary>
        public bool PayOrderInvoked { get; set; }
        public string Detail { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>
    /// Journal shape for the cash-session coordinator, keyed by CoordinatorRunId rather than RunId.
    /// </summary>
    internal sealed class G8CashSessionRecord
    {
        public long Sequence { get; set; }
        public Guid CoordinatorRunId { get; set; }
        public string PlanSha256 { get; set; }
        public string State { get; set; }
        public string Detail { get; set; }
        public string SessionFingerprint { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    /// <summary>DPAPI (current user) protection of the G8 execution journal.</summary>
    internal sealed class G8DpapiJournalProtector : IG8JournalProtector
    {
        /// <summary>
        /// The entropy is part of the protection: bytes protected with it unprotect only with the
        /// same string, under the same Windows user.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EldaNix:g8-execution:v1");
        public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] encrypted) => ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
    }

    internal sealed class G8EntityRef
    {
        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("number")] public int Number { get; set; }
    }

    internal sealed class G8ProductRef
    {
        [JsonProperty("id")] public Guid Id { get; set; }
        [JsonProperty("quantity")] public int Quantity { get; set; }
        /// <summary>
        /// Price per unit in kopecks; the plan loader requires both this and Quantity to be above
        /// zero.
        /// </summary>
        [JsonProperty("unitPriceKopecks")] public long UnitPriceKopecks { get; set; }
    }

    internal sealed class G8GuestRef
    {
        [JsonProperty("phone")] public string Phone { get; set; }
    }

    /// <summary>The approved canary order; format in plugin/README.md.</summary>
    internal sealed class G8ExecutionPlan
    {
        [JsonProperty("runId")] public Guid RunId { get; set; }
        [JsonProperty("terminalGroup")] public G8EntityRef TerminalGroup { get; set; }
        [JsonProperty("table")] public G8EntityRef Table { get; set; }
        [JsonProperty("orderType")] public G8EntityRef OrderType { get; set; }
        [JsonProperty("product")] public G8ProductRef Product { get; set; }
        [JsonProperty("paymentType")] public G8EntityRef PaymentType { get; set; }
        [JsonProperty("guest")] public G8GuestRef Guest { get; set; }
        /// <summary>
        /// Not read from the JSON; LoadApproved sets it to the hash of the bytes actually read.
        /// </summary>
        [JsonIgnore] public string PlanSha256 { get; private set; }

        public static G8ExecutionPlan LoadApproved(string path, PluginConfig config)
        {
            string sha256;
            // The hash is checked before the content is parsed.
            var plan = G8CashSessionPlan.ReadApproved<G8ExecutionPlan>(path, config.G8ApprovedPlanSha256, out sha256);
            Guid approvedRunId;
            // A plan with a matching hash is still rejected if its runId differs from the
            // configured approved run id, or if that setting does not parse as a GUID.
            if (!Guid.TryParse(config.G8ApprovedRunId, out approvedRunId) || plan.RunId != approvedRunId)
                throw new InvalidOperationException("G8 plan run id does not match g8ApprovedRunId.");
            // A null guest also fails here, since Guest?.Phone is then null.
            if (plan.TerminalGroup == null || plan.Table == null || plan.OrderType == null || plan.Product == null || plan.PaymentType == null
                || plan.Product.Quantity <= 0 || plan.Product.UnitPriceKopecks <= 0 || string.IsNullOrWhiteSpace(plan.Guest?.Phone))
                throw new InvalidOperationException("G8 plan is incomplete.");
            plan.PlanSha256 = sha256;
            return plan;
        }
    }

    /// <summary>The approved cash-session coordinator run; format in plugin/README.md.</summary>
    internal sealed class G8CashSessionPlan
    {
        [JsonProperty("planVersion")] public int PlanVersion { get; set; }
        [JsonProperty("coordinatorRunId")] public Guid CoordinatorRunId { get; set; }
        [JsonProperty("g8RunId")] public Guid G8RunId { get; set; }
        [JsonProperty("g8PlanSha256")] public string G8PlanSha256 { get; set; }
        [JsonProperty("approvedPluginSha256")] public string ApprovedPluginSha256 { get; set; }
        [JsonProperty("cleanupOrderId")] public Guid CleanupOrderId { get; set; }
        [JsonProperty("cleanupOrderNumber")] public int CleanupOrderNumber { get; set; }
        [JsonProperty("cleanupMarkerRunId")] public Guid CleanupMarkerRunId { get; set; }
        [JsonProperty("cleanupAlreadyCompleted")] public bool CleanupAlreadyCompleted { get; set; }
        [JsonProperty("expectedCashSumKopecks")] public long ExpectedCashSumKopecks { get; set; }
        [JsonProperty("resumeCoordinatorRunId")] public Guid ResumeCoordinatorRunId { get; set; }
        [JsonProperty("resumeG8RunId")] public Guid ResumeG8RunId { get; set; }
        [JsonProperty("resumeFiscalOrderId")] public Guid ResumeFiscalOrderId { get; set; }
        [JsonProperty("resumeSessionFingerprint")] public string ResumeSessionFingerprint { get; set; }
        [JsonIgnore] public string PlanSha256 { get; private set; }

        public static G8CashSessionPlan LoadApproved(PluginConfig config)
        {
            string sha256;
            var plan = ReadApproved<G8CashSessionPlan>(config.G8CoordinatorPlanPath, config.G8CoordinatorApprovedPlanSha256, out sha256);
            Guid approvedRunId;
            if (!Guid.TryParse(config.G8ApprovedRunId, out approvedRunId) || plan.G8RunId != approvedRunId)
                throw new InvalidOperationException("G8 coordinator plan run id does not match g8ApprovedRunId.");
            // Versions 1 to 4 are accepted. Versions 1 to 3 need both cleanup ids, versions 2 and
            // 3 also need both resume ids, and version 4 needs only the coordinator run id. A
            // version 3 plan with an empty ResumeG8RunId throws; a version 4 plan with empty
            // cleanup ids passes.
            if (plan.PlanVersion < 1 || plan.PlanVersion > 4 || plan.CoordinatorRunId == Guid.Empty
                || (plan.PlanVersion != 4 && (plan.CleanupOrderId == Guid.Empty || plan.CleanupMarkerRunId == Guid.Empty))
                || ((plan.PlanVersion == 2 || plan.PlanVersion == 3) && (plan.ResumeCoordinatorRunId == Guid.Empty || plan.ResumeG8RunId == Guid.Empty)))
                throw new InvalidOperationException("G8 coordinator plan is incomplete.");
            plan.PlanSha256 = sha256;
            return plan;
        }

        /// <summary>Reads a plan file only when its SHA-256 equals the approved one.</summary>
        internal static T ReadApproved<T>(string path, string approvedSha256, out string sha256)
        {
            // Relative paths are refused, so the file read does not depend on the working
            // directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new InvalidOperationException("G8 plan path must be absolute.");
            byte[] content = File.ReadAllBytes(path);
            // The hash covers the raw bytes, so any edit, even to whitespace, changes it.
            sha256 = Sha256Hex(content);
            // The approved value is trimmed and lowercased, while the computed one is already
            // lowercase hex. A blank approved value never matches, because FixedEquals rejects
            // empty strings.
            if (!FixedEquals(sha256, Normalize(approvedSha256)))
                throw new InvalidOperationException("G8 plan SHA-256 does not match the approved hash.");
            var plan = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(content));
            // A file whose JSON is the literal null deserialises to null and is refused here.
            if (plan == null) throw new InvalidOperationException("G8 plan is empty.");
            return plan;
        }

        internal static string Sha256Hex(byte[] content)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static string Normalize(string sha256) => (sha256 ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>Compares two hashes in time independent of where they differ.</summary>
        public static bool FixedEquals(string left, string right)
        {
            // A length difference returns at once; inputs of equal length always run the full
            // loop.
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right) || left.Length != right.Length) return false;
            int difference = 0;
            // XOR is zero only for equal characters, and OR keeps any nonzero bit, so a single
            // mismatch anywhere leaves difference nonzero.
            for (int i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }
    }
}
