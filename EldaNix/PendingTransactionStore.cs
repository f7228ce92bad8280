/*
 * Keeps a durable journal of held loyalty transactions that still await a confirm or cancel,
 * stored as indented JSON under the local application data folder. The constructor loads the file,
 * and an unreadable journal makes construction throw. Every change (Put, SetDesiredActionForOrder,
 * Remove) rewrites the whole file under the same lock. Readers get copies, so a change reaches the
 * journal only through these methods. PendingAccrual and PendingCouponRedemption are plain data
 * holders that the store itself does not read or write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EldaNix.Models;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace EldaNix
{
    /// <summary>
    /// One held transaction; the store keys it by TransactionId, and OrderId groups several holds
    /// of the same order.
    /// </summary>
    internal sealed class PendingTransaction
    {
        public Guid OrderId { get; set; }
        public string TransactionId { get; set; }
        public string SourceRefId { get; set; }
        public long HeldSum { get; set; }

        /// <summary>
        /// The seller decision ("confirm" or "cancel"), if one is already known but has not yet
        /// been applied. Kept in the durable journal so it survives a plugin reload.
        /// </summary>
        public string DesiredAction { get; set; }
    }

    internal sealed class PendingAccrual
    {
        public Guid OrderId { get; set; }
        public Guid DeliveryId { get; set; }
        public GuestIdentifier Guest { get; set; }
        public OrderSnapshot Order { get; set; }
        public bool Ready { get; set; }
    }

    /// <summary>
    /// Coupon-redemption state for one order, keyed by <see cref="OrderId"/>.
    /// </summary>
    internal sealed class PendingCouponRedemption
    {
        public Guid OrderId { get; set; }
        public GuestIdentifier Guest { get; set; }
        /// <summary>
        /// The coupon code entered for the order.
        /// </summary>
        public string Code { get; set; }
        public long OrderTotal { get; set; }
        public string State { get; set; }
        public string CouponHoldId { get; set; }
        public string DesiredAction { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public string CouponRedemptionId { get; set; }
        public string ReversalRefId { get; set; }
        public DateTime? ConfirmedAtUtc { get; set; }
    }

    internal sealed class PendingTransactionStore
    {
        /// <summary>
        /// Written through a sibling file with a ".tmp" suffix before it replaces this one.
        /// </summary>
        private const string FileName = "telmedex-loyalty-pending.json";

        private readonly string _path;
        /// <summary>
        /// Keys compare case-insensitively, so two transaction ids that differ only in case share
        /// one entry and the later Put wins.
        /// </summary>
        private readonly Dictionary<string, PendingTransaction> _entries;
        /// <summary>
        /// Guards both the dictionary and the file rewrite; every public member takes it, so Save
        /// never runs concurrently with itself.
        /// </summary>
        private readonly object _sync = new object();

        public PendingTransactionStore()
        {
            _path = Path.Combine(GetStateDirectory(), FileName);
            // Runs once; if the file cannot be read or parsed, the store is never created.
            _entries = Load();
        }

        public PendingTransaction[] Snapshot()
        {
            // Copies are returned, so edits by the caller do not reach the journal.
            lock (_sync) return _entries.Values.Select(Clone).ToArray();
        }

        public PendingTransaction[] GetForOrder(Guid orderId)
        {
            lock (_sync)
            {
                return _entries.Values.Where(x => x.OrderId == orderId).Select(Clone).ToArray();
            }
        }

        public void Put(PendingTransaction value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // An entry without these fields could never be confirmed or cancelled, so it is
            // refused before anything is stored or saved.
            if (value.OrderId == Guid.Empty) throw new ArgumentException("OrderId is required.", nameof(value));
            if (string.IsNullOrWhiteSpace(value.TransactionId)) throw new ArgumentException("TransactionId is required.", nameof(value));
            if (string.IsNullOrWhiteSpace(value.SourceRefId)) throw new ArgumentException("SourceRefId is required.", nameof(value));
            // Upsert: an existing entry with the same id is overwritten, and the whole journal is
            // saved before the lock is released.
            lock (_sync) { _entries[value.TransactionId] = Clone(value); Save(); }
        }

        public void SetDesiredActionForOrder(Guid orderId, string desiredAction)
        {
            if (desiredAction != "confirm" && desiredAction != "cancel")
            {
                throw new ArgumentException("Desired action must be confirm or cancel.", nameof(desiredAction));
            }
            lock (_sync)
            {
                bool changed = false;
                foreach (PendingTransaction entry in _entries.Values)
                {
                    // The first decision wins: an entry that already has one keeps it. Example:
                    // "cancel" recorded, then "confirm" requested, and the entry stays "cancel".
                    if (entry.OrderId != orderId || entry.DesiredAction != null)
                    {
                        continue;
                    }
                    entry.DesiredAction = desiredAction;
                    changed = true;
                }
                // No matching undecided entry means no disk write.
                if (changed) Save();
            }
        }

        public void Remove(string transactionId)
        {
            // A blank id is ignored rather than treated as an error.
            if (string.IsNullOrWhiteSpace(transactionId)) return;
            lock (_sync) { if (_entries.Remove(transactionId)) Save(); }
        }

        private Dictionary<string, PendingTransaction> Load()
        {
            try
            {
                // No file yet means a first run and an empty journal.
                if (!File.Exists(_path)) return new Dictionary<string, PendingTransaction>(StringComparer.OrdinalIgnoreCase);
                PendingTransaction[] values = JsonConvert.DeserializeObject<PendingTransaction[]>(File.ReadAllText(_path, Encoding.UTF8))
                    ?? Array.Empty<PendingTransaction>();
                // Invalid records are dropped; duplicate ids keep the last one in file order.
                return values
                    .Where(x => x != null && x.OrderId != Guid.Empty && !string.IsNullOrWhiteSpace(x.TransactionId) && !string.IsNullOrWhiteSpace(x.SourceRefId))
                    .GroupBy(x => x.TransactionId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => Clone(x.Last()), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("EldaNix: cannot read pending transaction journal: " + ex.Message);
                // Throwing instead of returning an empty map prevents the next Save from
                // overwriting the journal that could not be read.
                throw new InvalidDataException("TelmedexCard pending transaction journal is unreadable. Financial operations are disabled until it is recovered.", ex);
            }
        }

        private void Save()
        {
            // Writing the temp file first means an interrupted write leaves the previous journal
            // intact rather than a truncated one.
            string tempPath = _path + ".tmp";
            // Ordering by OrderId keeps each order's entries next to each other in the file.
            string text = JsonConvert.SerializeObject(_entries.Values.OrderBy(x => x.OrderId).ToArray(), Formatting.Indented);
            File.WriteAllText(tempPath, text, new UTF8Encoding(false));
            // File.Replace requires an existing target, so the first save moves the temp file into
            // place instead.
            if (File.Exists(_path)) File.Replace(tempPath, _path, null);
            else File.Move(tempPath, _path);
        }

        /// <summary>
        /// Both storing and reading go through this copy, so no caller shares an instance with the
        /// dictionary.
        /// </summary>
        private static PendingTransaction Clone(PendingTransaction value)
        {
            // Only the two known decisions survive; any other stored value, e.g. from a
            // manually edited journal, cannot invent a third financial action.
            return new PendingTransaction
            {
                OrderId = value.OrderId,
                TransactionId = value.TransactionId,
                SourceRefId = value.SourceRefId,
                HeldSum = value.HeldSum,
                DesiredAction = value.DesiredAction == "confirm" || value.DesiredAction == "cancel"
                    ? value.DesiredAction
                    : null
            };
        }

        private static string GetStateDirectory()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(appData)) throw new InvalidOperationException("Local application data directory is unavailable.");
            string path = Path.Combine(appData, "Telmedex", "EldaNix");
            // Creates the folder on first use and does nothing if it already exists.
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
