/*
 * Appends shadow reconciliation records as one JSON object per line to a daily file, and deletes
 * daily files older than the retention window. Write picks the file from the current UTC date,
 * serializes the record, and appends under a static lock shared by every instance in the process.
 * Write failures and pruning failures are logged as warnings and never thrown. The record classes
 * fix the JSON key names through attributes, so the file format follows those strings rather than
 * the C# property names.
 */
using System;
using System.IO;
using Resto.Front.Api;

namespace EldaNix
{
    // Локальный append-only журнал сверки. Ошибка записи глотается. Файл ежедневный
    // `telmedex-loyalty-shadow-YYYYMMDD.jsonl`, хранение 30 дней.
    internal sealed class ShadowObservationLog
    {
        /// <summary>
        /// The cutoff is today's UTC date minus this value; a file dated exactly on the cutoff is
        /// kept, and only older dates are deleted.
        /// </summary>
        private const int RetentionDays = 30;
        /// <summary>
        /// Being static, the lock serializes appends across instances but not across processes.
        /// </summary>
        private static readonly object WriteLock = new object();

        public void Write(object record)
        {
            // Null records are ignored without logging.
            if (record == null)
                return;
            try
            {
                // The date comes from UTC, so the file switches at UTC midnight rather than local
                // midnight.
                var path = Path.Combine(GetLogDirectory(), string.Format(
                    "telmedex-loyalty-shadow-{0:yyyyMMdd}.jsonl", DateTime.UtcNow));
                // Serialization happens outside the lock to keep it short. Formatting.None keeps
                // each record on a single line.
                var line = Newtonsoft.Json.JsonConvert.SerializeObject(record, Newtonsoft.Json.Formatting.None);
                lock (WriteLock)
                {
                    // The UTF-8 encoding is written without a byte-order mark; AppendAllText
                    // creates the file when it does not exist.
                    File.AppendAllText(path, line + Environment.NewLine, new System.Text.UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("EldaNix: shadow observation write failed: " + ex.Message);
            }
        }

        public void PruneOldFiles()
        {
            try
            {
                var directory = GetLogDirectory();
                var cutoff = DateTime.UtcNow.Date.AddDays(-RetentionDays);
                foreach (var file in Directory.GetFiles(directory, "telmedex-loyalty-shadow-*.jsonl"))
                {
                    var nameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                    // Takes the last eight characters of the name. A name whose tail is not a
                    // valid yyyyMMdd date is left alone; for example,
                    // "telmedex-loyalty-shadow-foo" yields "adow-foo", which fails to parse.
                    var datePart = nameWithoutExtension.Length >= 8
                        ? nameWithoutExtension.Substring(nameWithoutExtension.Length - 8)
                        : null;
                    DateTime fileDate;
                    if (datePart != null && DateTime.TryParseExact(
                        datePart, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out fileDate) && fileDate < cutoff)
                    {
                        // The catch sits outside the loop, so one failed delete stops pruning of
                        // the remaining files.
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("EldaNix: shadow log pruning failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Falls back to the temp folder when local application data is blank, and creates the
        /// shadow-log subfolder if it is missing.
        /// </summary>
        private static string GetLogDirectory()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var directory = Path.Combine(
                string.IsNullOrWhiteSpace(localAppData) ? Path.GetTempPath() : localAppData,
                "Telmedex",
                "EldaNix",
                "shadow-log");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    /// <summary>
    /// One line of the shadow log. Keys come from the JsonProperty strings, so renaming a property
    /// leaves the format unchanged, but editing a string changes it.
    /// </summary>
    internal sealed class ShadowObservationRecord
    {
        [Newtonsoft.Json.JsonProperty("ts")]
        public string TimestampUtc { get; set; }

        [Newtonsoft.Json.JsonProperty("point")]
        public string Point { get; set; }

        [Newtonsoft.Json.JsonProperty("orderId")]
        public string OrderId { get; set; }

        [Newtonsoft.Json.JsonProperty("orderNumber")]
        public int OrderNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("fiscalChequeNumbers")]
        public int[] FiscalChequeNumbers { get; set; }

        [Newtonsoft.Json.JsonProperty("guestFingerprint")]
        public string GuestFingerprint { get; set; }

        /// <summary>
        /// Nullable members such as this one are written as JSON null when unset, under
        /// Newtonsoft's default null handling.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("iikoCustomerId")]
        public Guid? IikoCustomerId { get; set; }

        [Newtonsoft.Json.JsonProperty("guestPresent")]
        public bool GuestPresent { get; set; }

        [Newtonsoft.Json.JsonProperty("guestSource")]
        public string GuestSource { get; set; }

        [Newtonsoft.Json.JsonProperty("guestResolution")]
        public string GuestResolution { get; set; }

        [Newtonsoft.Json.JsonProperty("guestCreated")]
        public bool GuestCreated { get; set; }

        [Newtonsoft.Json.JsonProperty("guestHasWallet")]
        public bool? GuestHasWallet { get; set; }

        [Newtonsoft.Json.JsonProperty("qr")]
        public ShadowQrInfo Qr { get; set; }

        [Newtonsoft.Json.JsonProperty("iikoCustomerPresent")]
        public bool IikoCustomerPresent { get; set; }

        [Newtonsoft.Json.JsonProperty("iikoCustomerMatchesQr")]
        public bool? IikoCustomerMatchesQr { get; set; }

        /// <summary>
        /// Sum and difference fields are long integers and are written as JSON numbers.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("orderFullSum")]
        public long OrderFullSum { get; set; }

        [Newtonsoft.Json.JsonProperty("orderResultSum")]
        public long OrderResultSum { get; set; }

        [Newtonsoft.Json.JsonProperty("our")]
        public ShadowOurResult Our { get; set; }

        [Newtonsoft.Json.JsonProperty("iikoCard")]
        public ShadowIikoCardResult IikoCard { get; set; }

        [Newtonsoft.Json.JsonProperty("discountSumMatch")]
        public bool DiscountSumMatch { get; set; }

        [Newtonsoft.Json.JsonProperty("discountSumDiffKopecks")]
        public long DiscountSumDiffKopecks { get; set; }

        [Newtonsoft.Json.JsonProperty("mismatchDetail")]
        public string MismatchDetail { get; set; }
    }

    /// <summary>
    /// Serialized under the record's "our" key.
    /// </summary>
    internal sealed class ShadowOurResult
    {
        [Newtonsoft.Json.JsonProperty("hadCalculation")]
        public bool HadCalculation { get; set; }

        [Newtonsoft.Json.JsonProperty("discountSum")]
        public long DiscountSum { get; set; }

        [Newtonsoft.Json.JsonProperty("bonusAvailableSum")]
        public long BonusAvailableSum { get; set; }

        [Newtonsoft.Json.JsonProperty("expectedAccrualSum")]
        public long ExpectedAccrualSum { get; set; }

        [Newtonsoft.Json.JsonProperty("hasCouponCode")]
        public bool HasCouponCode { get; set; }

        [Newtonsoft.Json.JsonProperty("couponSource")]
        public string CouponSource { get; set; }

        [Newtonsoft.Json.JsonProperty("couponFingerprint")]
        public string CouponFingerprint { get; set; }

        [Newtonsoft.Json.JsonProperty("applicableManualConditions")]
        public string[] ApplicableManualConditions { get; set; }

        [Newtonsoft.Json.JsonProperty("calculatedAtClose")]
        public bool CalculatedAtClose { get; set; }

        [Newtonsoft.Json.JsonProperty("warnings")]
        public string[] Warnings { get; set; }

        [Newtonsoft.Json.JsonProperty("degraded")]
        public bool Degraded { get; set; }

        [Newtonsoft.Json.JsonProperty("rulesVersion")]
        public int RulesVersion { get; set; }
    }

    /// <summary>
    /// Serialized under the record's "iikoCard" key; its Discounts and Payments arrays hold the two
    /// line classes below.
    /// </summary>
    internal sealed class ShadowIikoCardResult
    {
        [Newtonsoft.Json.JsonProperty("appliedDiscountsSum")]
        public long AppliedDiscountsSum { get; set; }

        [Newtonsoft.Json.JsonProperty("paymentDiscountsSum")]
        public long PaymentDiscountsSum { get; set; }

        [Newtonsoft.Json.JsonProperty("hasFixedDiscounts")]
        public bool HasFixedDiscounts { get; set; }

        [Newtonsoft.Json.JsonProperty("dynamicDiscountsSum")]
        public long DynamicDiscountsSum { get; set; }

        [Newtonsoft.Json.JsonProperty("couponSeries")]
        public string CouponSeries { get; set; }

        [Newtonsoft.Json.JsonProperty("hasCoupon")]
        public bool HasCoupon { get; set; }

        [Newtonsoft.Json.JsonProperty("couponFingerprint")]
        public string CouponFingerprint { get; set; }

        [Newtonsoft.Json.JsonProperty("couponApplied")]
        public bool? CouponApplied { get; set; }

        [Newtonsoft.Json.JsonProperty("appliedManualConditionsCount")]
        public int AppliedManualConditionsCount { get; set; }

        [Newtonsoft.Json.JsonProperty("manualConditionIds")]
        public string[] ManualConditionIds { get; set; }

        [Newtonsoft.Json.JsonProperty("discounts")]
        public ShadowIikoDiscountLine[] Discounts { get; set; }

        [Newtonsoft.Json.JsonProperty("payments")]
        public ShadowPaymentLine[] Payments { get; set; }
    }

    /// <summary>
    /// An element of the "payments" array.
    /// </summary>
    internal sealed class ShadowPaymentLine
    {
        [Newtonsoft.Json.JsonProperty("typeName")]
        public string TypeName { get; set; }
        [Newtonsoft.Json.JsonProperty("kind")]
        public string Kind { get; set; }
        [Newtonsoft.Json.JsonProperty("sum")]
        public long Sum { get; set; }
    }
}

namespace EldaNix
{
    /// <summary>QR correlation fields of the shadow line; never the payload itself.</summary>
    internal sealed class ShadowQrInfo
    {
        [Newtonsoft.Json.JsonProperty("event")]
        public string Event { get; set; }
        [Newtonsoft.Json.JsonProperty("payloadClass")]
        public string PayloadClass { get; set; }
        [Newtonsoft.Json.JsonProperty("length")]
        public int Length { get; set; }
        [Newtonsoft.Json.JsonProperty("scans")]
        public int Scans { get; set; }
        [Newtonsoft.Json.JsonProperty("replaced")]
        public bool Replaced { get; set; }
        /// <summary>
        /// A nullable value that is written as null when no value is set.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("secondsBeforeClose")]
        public long? SecondsBeforeClose { get; set; }
        [Newtonsoft.Json.JsonProperty("consumed")]
        public bool Consumed { get; set; }
        [Newtonsoft.Json.JsonProperty("restored")]
        public bool Restored { get; set; }
    }

    /// <summary>
    /// An element of the "discounts" array.
    /// </summary>
    internal sealed class ShadowIikoDiscountLine
    {
        [Newtonsoft.Json.JsonProperty("typeName")]
        public string TypeName { get; set; }
        [Newtonsoft.Json.JsonProperty("sum")]
        public long Sum { get; set; }
    }
}
