/*
 * Computes a SHA-256 fingerprint of a street list that, for distinct IDs, does not depend on input
 * order. StreetSnapshotItem requires a non-empty ID and leaves name and city unchecked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxveZa.Core
{
    public sealed class StreetSnapshotItem
    {
        public StreetSnapshotItem(Guid id, string name, string city)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentException("Street ID is required.", nameof(id));
            }
            Id = id;
            Name = name;
            City = city;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string City { get; }
    }

    /// <summary>
    /// Platform-independent canonical hash for the backend street snapshot.
    /// </summary>
    public static class StreetSnapshotHash
    {
        public static string Compute(IEnumerable<StreetSnapshotItem> streets)
        {
            var builder = new StringBuilder();
            // Sorting by Id makes the hash independent of input order. Nulls sort as Guid.Empty so
            // the sort itself does not throw, and the loop then rejects them.
            foreach (var item in (streets ?? Enumerable.Empty<StreetSnapshotItem>()).OrderBy(x => x == null ? Guid.Empty : x.Id))
            {
                if (item == null)
                {
                    throw new ArgumentException("Street snapshot cannot contain null items.", nameof(streets));
                }
                // Each street becomes one line: the ID in lowercase hyphenated form, then, for
                // example, "|Main St|Springfield" and a newline. Name and city are trimmed, so
                // surrounding spaces do not change the hash.
                builder.Append(item.Id.ToString("D")).Append('|')
                    .Append((item.Name ?? string.Empty).Trim()).Append('|')
                    .Append((item.City ?? string.Empty).Trim()).Append('\n');
            }
            using (var sha256 = SHA256.Create())
            {
                // Produces 64 lowercase hexadecimal characters with the dashes removed.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
