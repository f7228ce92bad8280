/*
 * Journals coupon redemptions per order in a dictionary mirrored to a file encrypted with Windows
 * DPAPI for the current user. The constructor loads the file once and throws if it cannot be read.
 * Each change that alters an entry rewrites the whole file under the lock that guards the
 * dictionary. Copies are made both in and out. An entry is either "held", carrying a code, a
 * positive order total and a hold id plus an optional desired "confirm" or "cancel", or
 * "redeemed", carrying redemption and reversal ids. SetDesiredActionForOrder only touches held
 * entries, and MarkRedeemed moves an entry to the redeemed state, clearing its hold fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api;
using EldaNix.Models;

namespace EldaNix
{
    // Журнал купонных holds/confirm/cancel.
    internal sealed class PendingCouponStore
    {
        private const string FileName = "telmedex-loyalty-coupon-pending.bin";
        /// <summary>
        /// The file decrypts only with these exact bytes and the same user, so changing the string
        /// makes an existing journal fail to load.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EldaNix:coupon:v1");
        private readonly string _path;
        private readonly Dictionary<Guid, PendingCouponRedemption> _entries;
        private readonly object _sync = new object();

        public PendingCouponStore()
        {
            _path = Path.Combine(GetStateDirectory(), FileName);
            _entries = Load();
        }

        /// <summary>
        /// Returns clones so callers can use the entries without the lock and without altering the
        /// stored ones.
        /// </summary>
        public PendingCouponRedemption[] Snapshot()
        {
            lock (_sync)
                return _entries.Values.Select(Clone).ToArray();
        }

        public void Put(PendingCouponRedemption value)
        {
            Validate(value);
            lock (_sync)
            {
                // The last Put for an order id replaces any earlier entry, whatever its state.
                _entries[value.OrderId] = Clone(value);
                Save();
            }
        }

        public void SetDesiredActionForOrder(Guid orderId, string desiredAction)
        {
            // The check is ordinal and case-sensitive, so "Confirm" is rejected.
            if (desiredAction != "confirm" && desiredAction != "cancel")
                throw new ArgumentException("Desired action must be confirm or cancel.", nameof(desiredAction));
            lock (_sync)
            {
                PendingCouponRedemption value;
                // An unknown order, or an entry that is not "held", is a silent no-op.
                if (!_entries.TryGetValue(orderId, out value) || value.State != "held")
                    return;
                // The file is rewritten only when the action actually changes.
                if (!string.Equals(value.DesiredAction, desiredAction, StringComparison.Ordinal))
                {
                    value.DesiredAction = desiredAction;
                    Save();
                }
            }
        }

        /// <summary>
        /// Returns false only for an unknown order. Any existing entry is overwritten, whatever its
        /// current state. Blank ids are stored as given, and such an entry fails IsValid and is
        /// dropped on the next Load.
        /// </summary>
        public bool MarkRedeemed(Guid orderId, string couponRedemptionId, string reversalRefId)
        {
            lock (_sync)
            {
                PendingCouponRedemption value;
                if (!_entries.TryGetValue(orderId, out value))
                    return false;
                value.State = "redeemed";
                // A redeemed entry keeps no hold data, which matches the redeemed branch of
                // IsValid.
                value.CouponHoldId = null;
                value.DesiredAction = null;
                value.ExpiresAtUtc = null;
                value.CouponRedemptionId = couponRedemptionId;
                value.ReversalRefId = reversalRefId;
                value.ConfirmedAtUtc = DateTime.UtcNow;
                Save();
                return true;
            }
        }

        public void Remove(Guid orderId)
        {
            lock (_sync)
            {
                if (_entries.Remove(orderId))
                    Save();
            }
        }

        private Dictionary<Guid, PendingCouponRedemption> Load()
        {
            try
            {
                if (!File.Exists(_path))
                    return new Dictionary<Guid, PendingCouponRedemption>();
                var encrypted = File.ReadAllBytes(_path);
                var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    encrypted, Entropy, DataProtectionScope.CurrentUser));
                var values = JsonConvert.DeserializeObject<PendingCouponRedemption[]>(json)
                    ?? new PendingCouponRedemption[0];
                // Entries that fail IsValid are dropped, and for a repeated order id the last one
                // in the file is kept.
                return values.Where(IsValid).GroupBy(value => value.OrderId)
                    .ToDictionary(group => group.Key, group => Clone(group.Last()));
            }
            catch (Exception ex)
            {
                // Decryption, encoding and JSON failures are all logged and rethrown as
                // InvalidDataException rather than starting with an empty journal.
                PluginContext.Log.Error("EldaNix: cannot read encrypted coupon journal: " + ex.Message);
                throw new InvalidDataException("TelmedexCard coupon journal is unreadable. Coupon redemption is disabled until it is recovered.", ex);
            }
        }

        private void Save()
        {
            // Ordering by OrderId gives file content that does not depend on dictionary order.
            var json = JsonConvert.SerializeObject(_entries.Values.OrderBy(value => value.OrderId).ToArray());
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            // The content is written to a .tmp file and then swapped in, or moved into place the
            // first time, so the existing journal is not partially overwritten.
            var temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            if (File.Exists(_path))
                File.Replace(temporary, _path, null);
            else
                File.Move(temporary, _path);
        }

        private static void Validate(PendingCouponRedemption value)
        {
            if (!IsValid(value))
                throw new ArgumentException("Pending coupon redemption is incomplete.", nameof(value));
        }

        /// <summary>
        /// Any State other than exactly "held" or "redeemed", including null, is invalid. Guest and
        /// DesiredAction are not checked. For example, a held entry with OrderTotal 0 fails, and
        /// Put throws for it.
        /// </summary>
        private static bool IsValid(PendingCouponRedemption value)
        {
            if (value == null || value.OrderId == Guid.Empty)
                return false;
            if (value.State == "held")
                return !string.IsNullOrWhiteSpace(value.Code) && value.OrderTotal > 0 &&
                    !string.IsNullOrWhiteSpace(value.CouponHoldId);
            return value.State == "redeemed" && !string.IsNullOrWhiteSpace(value.CouponRedemptionId) &&
                !string.IsNullOrWhiteSpace(value.ReversalRefId);
        }

        /// <summary>
        /// A null Guest stays null, because held and redeemed entries may lack one; the guest
        /// fields are copied into a fresh object and all other fields are copied directly.
        /// </summary>
        private static PendingCouponRedemption Clone(PendingCouponRedemption value)
        {
            return new PendingCouponRedemption
            {
                OrderId = value.OrderId,
                Guest = value.Guest == null ? null : new GuestIdentifier
                {
                    Phone = value.Guest.Phone,
                    CardTrack = value.Guest.CardTrack,
                    Id = value.Guest.Id
                },
                Code = value.Code,
                OrderTotal = value.OrderTotal,
                State = value.State,
                CouponHoldId = value.CouponHoldId,
                DesiredAction = value.DesiredAction,
                ExpiresAtUtc = value.ExpiresAtUtc,
                CouponRedemptionId = value.CouponRedemptionId,
                ReversalRefId = value.ReversalRefId,
                ConfirmedAtUtc = value.ConfirmedAtUtc
            };
        }

        /// <summary>
        /// Creates the per-user state folder under local application data if it is missing, and
        /// throws when that base path is blank.
        /// </summary>
        private static string GetStateDirectory()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData))
                throw new InvalidOperationException("Local application data directory is unavailable.");
            var directory = Path.Combine(localAppData, "Telmedex", "EldaNix");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
