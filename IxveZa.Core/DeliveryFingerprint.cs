/*
 * Builds a SHA-256 fingerprint of a delivery order from either a DeliveryClaimCommand or a
 * DeliverySnapshot. Both entry points write the same fields in the same order into one
 * length-prefixed canonical text, then hash it. Header, Product, Modifier and External all feed
 * Append on one shared StringBuilder, so equal data yields equal hashes whatever the order of its
 * lists. FromSnapshot also compares its result with the hash stored in the snapshot's external
 * data under CommandHashExternalDataKey, and marks a mismatch in its return value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxveZa.Core
{
    public static class DeliveryFingerprint
    {
        /// <summary>
        /// Key of the external-data entry that holds a stored hash. Both entry points leave this
        /// entry out of the canonical text, so a stored hash never feeds into its own computation.
        /// </summary>
        public const string CommandHashExternalDataKey = "ixveza.command_hash";

        public static string FromCommand(DeliveryClaimCommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            var canonical = Header(
                command.OrderId,
                command.DeliveryId,
                command.OrderTypeId,
                command.ExternalNumber,
                command.OriginName,
                command.Guest.Id,
                command.Guest.Name);

            // Products, and the modifiers within each product, are sorted by ItemId so that
            // reordering the input lists does not change the hash. OrderBy is stable, so entries
            // sharing an ItemId keep their input order, and that order still affects the hash.
            foreach (var product in command.Products.OrderBy(x => x.ItemId))
            {
                Product(canonical, product.ItemId, product.ProductId, product.Amount);
                foreach (var modifier in product.Modifiers.OrderBy(x => x.ItemId))
                {
                    Modifier(
                        canonical,
                        modifier.ItemId,
                        modifier.ProductId,
                        modifier.ProductGroupId,
                        modifier.Amount);
                }
            }

            // Keys are sorted with ordinal comparison so the order is the same on every culture.
            // The filter drops the stored-hash entry before sorting.
            foreach (var item in command.PublicExternalData
                .Where(x => x.Key != CommandHashExternalDataKey)
                .OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                External(canonical, item.Key, item.Value);
            }

            return Sha256(canonical.ToString());
        }

        public static string FromSnapshot(DeliverySnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));

            var canonical = Header(
                snapshot.OrderId,
                snapshot.DeliveryId,
                snapshot.OrderTypeId,
                snapshot.ExternalNumber,
                snapshot.OriginName,
                snapshot.GuestId,
                snapshot.GuestName);

            // This must walk the fields exactly as FromCommand does; any difference in order or
            // formatting makes every stored hash fail to match.
            foreach (var product in snapshot.Products.OrderBy(x => x.ItemId))
            {
                Product(canonical, product.ItemId, product.ProductId, product.Amount);
                foreach (var modifier in product.Modifiers.OrderBy(x => x.ItemId))
                {
                    Modifier(
                        canonical,
                        modifier.ItemId,
                        modifier.ProductId,
                        modifier.ProductGroupId,
                        modifier.Amount);
                }
            }

            foreach (var item in snapshot.PublicExternalData
                .Where(x => x.Key != CommandHashExternalDataKey)
                .OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                External(canonical, item.Key, item.Value);
            }

            var computed = Sha256(canonical.ToString());
            // SingleOrDefault throws InvalidOperationException if more than one entry carries the
            // hash key, and gives null if none does.
            var stored = snapshot.PublicExternalData
                .SingleOrDefault(x => x.Key == CommandHashExternalDataKey);

            // A missing or different stored hash still returns the computed value, but prefixed
            // with invalid-command-hash:. The result then never equals a bare 64-character hash,
            // and callers can still see what was computed.
            return stored != null && string.Equals(stored.Value, computed, StringComparison.Ordinal)
                ? computed
                : "invalid-command-hash:" + computed;
        }

        private static StringBuilder Header(
            Guid orderId,
            Guid deliveryId,
            Guid orderTypeId,
            string externalNumber,
            string originName,
            Guid guestId,
            string guestName)
        {
            var b = new StringBuilder(512);
            // Guids use the D format, 36 lowercase characters with hyphens, so the text does not
            // depend on culture.
            Append(b, "order", orderId.ToString("D"));
            Append(b, "delivery", deliveryId.ToString("D"));
            Append(b, "type", orderTypeId.ToString("D"));
            Append(b, "external", externalNumber);
            Append(b, "origin", originName);
            Append(b, "guest", guestId.ToString("D"));
            Append(b, "guestName", guestName);
            return b;
        }

        private static void Product(StringBuilder b, Guid itemId, Guid productId, decimal amount)
        {
            // The amount keeps at most three decimals and uses invariant culture. So 2.50 and
            // 2.500 both write 2.5, 3.000 writes 3, and 1.2341 and 1.2342 both write 1.234 and
            // hash alike.
            Append(b, "product", itemId.ToString("D") + ":" + productId.ToString("D") + ":" +
                amount.ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static void Modifier(
            StringBuilder b,
            Guid itemId,
            Guid productId,
            Guid? productGroupId,
            decimal amount)
        {
            // A missing product group writes a hyphen in its place, so the value always has four
            // colon-separated parts.
            Append(b, "modifier", itemId.ToString("D") + ":" + productId.ToString("D") + ":" +
                (productGroupId?.ToString("D") ?? "-") + ":" + amount.ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static void External(StringBuilder b, string key, string value)
        {
            Append(b, "data", key + "=" + (value ?? string.Empty));
        }

        private static void Append(StringBuilder b, string name, string value)
        {
            var safe = value ?? string.Empty;
            // Each field is written as name:length:value plus a newline, so origin with value ab
            // gives origin:2:ab. The length keeps values that contain colons or newlines from
            // being read as field boundaries. Null becomes empty, so a null value and an empty one
            // produce the same text.
            b.Append(name).Append(':').Append(safe.Length).Append(':').Append(safe).Append('\n');
        }

        private static string Sha256(string canonical)
        {
            using (var sha256 = SHA256.Create())
            {
                // The digest is rendered as 64 lowercase hex characters with no separators, the
                // form that FromSnapshot compares ordinally.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(canonical)))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
        }
    }
}
