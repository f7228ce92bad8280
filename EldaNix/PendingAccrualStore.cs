/*
 * Keeps a journal of pending accruals keyed by order id, held in a dictionary and mirrored to a
 * file encrypted with Windows DPAPI for the current user. The constructor loads the file once and
 * throws if it cannot be read, so an unreadable journal is never replaced by an empty one. Put, a
 * MarkReady that flips Ready, and a Remove that finds its entry each rewrite the whole file under
 * the same lock that guards the dictionary. Entries are deep-copied both on the way in and on the
 * way out, so stored objects change only through these methods.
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
    // Журнал неподтвержденных начислений.
    internal sealed class PendingAccrualStore
    {
        private const string FileName = "telmedex-loyalty-accrual-pending.bin";
        /// <summary>
        /// Extra input to Protect and Unprotect; the file decrypts only with these same bytes and
        /// the same user, so changing the string makes an existing journal fail to load.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EldaNix:accrual:v1");
        private readonly string _path;
        private readonly Dictionary<Guid, PendingAccrual> _entries;
        private readonly object _sync = new object();

        public PendingAccrualStore()
        {
            _path = Path.Combine(GetStateDirectory(), FileName);
            _entries = Load();
        }

        /// <summary>
        /// Callers get clones, so they can read or change the result without holding the lock and
        /// without touching stored entries.
        /// </summary>
        public PendingAccrual[] Snapshot()
        {
            lock (_sync)
                return _entries.Values.Select(Clone).ToArray();
        }

        public void Put(PendingAccrual value)
        {
            Validate(value);
            lock (_sync)
            {
                // The last Put for an order id wins, and the stored copy is independent of the
                // caller's object.
                _entries[value.OrderId] = Clone(value);
                Save();
            }
        }

        /// <summary>
        /// Returns false only when no entry exists; it returns true for an entry that is already
        /// ready, and it writes the file only on the false-to-true change.
        /// </summary>
        public bool MarkReady(Guid orderId)
        {
            lock (_sync)
            {
                PendingAccrual value;
                if (!_entries.TryGetValue(orderId, out value))
                    return false;
                if (!value.Ready)
                {
                    value.Ready = true;
                    Save();
                }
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

        private Dictionary<Guid, PendingAccrual> Load()
        {
            try
            {
                if (!File.Exists(_path))
                    return new Dictionary<Guid, PendingAccrual>();

                var encrypted = File.ReadAllBytes(_path);
                var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    encrypted, Entropy, DataProtectionScope.CurrentUser));
                var values = JsonConvert.DeserializeObject<PendingAccrual[]>(json) ?? new PendingAccrual[0];
                // Invalid entries are dropped, and if the file holds several entries with one
                // order id, the one appearing last in the file is kept.
                return values.Where(IsValid)
                    .GroupBy(value => value.OrderId)
                    .ToDictionary(group => group.Key, group => Clone(group.Last()));
            }
            catch (Exception ex)
            {
                // Any failure, such as decryption, UTF-8 or JSON errors, is logged and rethrown as
                // InvalidDataException, so the store cannot be constructed.
                PluginContext.Log.Error("EldaNix: cannot read encrypted accrual journal: " + ex.Message);
                throw new InvalidDataException("TelmedexCard accrual journal is unreadable. Accrual is disabled until it is recovered.", ex);
            }
        }

        private void Save()
        {
            // Sorting by OrderId makes the file content independent of dictionary order.
            var json = JsonConvert.SerializeObject(_entries.Values.OrderBy(value => value.OrderId).ToArray());
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            // The new content goes to a .tmp file first and is then swapped in, replacing the
            // journal or moving into place when none exists yet, so the previous file is not
            // half-overwritten by a failed write.
            var temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            if (File.Exists(_path))
                File.Replace(temporary, _path, null);
            else
                File.Move(temporary, _path);
        }

        private static void Validate(PendingAccrual value)
        {
            if (!IsValid(value))
                throw new ArgumentException("Pending accrual is incomplete.", nameof(value));
        }

        /// <summary>
        /// An entry needs a non-empty order id, a non-anonymous guest and at least one order item;
        /// payments may be absent.
        /// </summary>
        private static bool IsValid(PendingAccrual value)
        {
            return value != null && value.OrderId != Guid.Empty && value.Guest != null &&
                !value.Guest.IsAnonymous && value.Order?.Items != null && value.Order.Items.Length > 0;
        }

        /// <summary>
        /// Rebuilds the guest, the items and the payments, turning null Modifiers and null Payments
        /// into empty arrays; it dereferences Guest and Order.Items, which IsValid has already
        /// checked for every caller.
        /// </summary>
        private static PendingAccrual Clone(PendingAccrual value)
        {
            return new PendingAccrual
            {
                OrderId = value.OrderId,
                DeliveryId = value.DeliveryId,
                Ready = value.Ready,
                Guest = new GuestIdentifier
                {
                    Phone = value.Guest.Phone,
                    CardTrack = value.Guest.CardTrack,
                    Id = value.Guest.Id
                },
                Order = new OrderSnapshot
                {
                    Items = value.Order.Items.Select(item => new OrderItemSnapshot
                    {
                        ProductId = item.ProductId,
                        Price = item.Price,
                        Amount = item.Amount,
                        Modifiers = item.Modifiers?.ToArray() ?? new string[0]
                    }).ToArray(),
                    Payments = value.Order.Payments?.Select(payment => new PaymentSnapshot
                    {
                        Type = payment.Type,
                        Sum = payment.Sum
                    }).ToArray() ?? new PaymentSnapshot[0]
                }
            };
        }

        /// <summary>
        /// Creates the per-user state folder under local application data if it is missing, and
        /// throws when that base path comes back blank.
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
