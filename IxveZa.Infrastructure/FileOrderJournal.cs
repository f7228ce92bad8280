/*
 * Keeps one encrypted JSON record per order id in a directory, and writes each save through a
 * temporary file and File.Replace so the previous version survives as a .bak file. Reads fall back
 * to the backup when the main file is missing or cannot be read, decrypted or parsed, and they
 * return null instead of throwing. One lock per instance serializes loads and saves within that
 * instance. Save needs record.Command to be non-null because the file name comes from its OrderId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IxveZa.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IxveZa.Infrastructure
{
    public sealed class FileOrderJournal : IDeliveryJournal
    {
        /// <summary>
        /// LoadAll matches only names ending in this suffix, so .bak and .tmp- files are never
        /// listed directly.
        /// </summary>
        private const string Suffix = ".journal.dpapi";
        private readonly string directory;
        private readonly IJournalProtector protector;
        private readonly JsonSerializerSettings json;
        private readonly object sync = new object();

        public FileOrderJournal(string directory, IJournalProtector protector)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentNullException("directory");
            // Resolved once here, so later changes to the current directory do not move the
            // journal.
            this.directory = Path.GetFullPath(directory);
            this.protector = protector ?? throw new ArgumentNullException("protector");
            // MissingMemberHandling.Error makes JSON with unknown properties fail to load, which
            // TryRead turns into null, and enums are stored as names.
            json = new JsonSerializerSettings
            {
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                MissingMemberHandling = MissingMemberHandling.Error,
                NullValueHandling = NullValueHandling.Include,
                Converters = { new StringEnumConverter() }
            };
        }

        public DeliveryJournalRecord TryLoad(Guid orderId)
        {
            lock (sync)
            {
                string target = Target(orderId);
                // If the main file is absent or unreadable, the .bak copy is returned, which holds
                // the state from before the latest save.
                return TryRead(target) ?? TryRead(Backup(target));
            }
        }

        public IReadOnlyList<DeliveryJournalRecord> LoadAll()
        {
            lock (sync)
            {
                // Save creates the directory only when it first writes, so a missing directory
                // means there are no records.
                if (!Directory.Exists(directory)) return new List<DeliveryJournalRecord>().AsReadOnly();
                // Each order is read on its own; unreadable pairs are skipped, and the results are
                // sorted oldest first by UpdatedAtUtc.
                return Directory.EnumerateFiles(directory, "*" + Suffix, SearchOption.TopDirectoryOnly)
                    .Select(path => TryRead(path) ?? TryRead(Backup(path)))
                    .Where(x => x != null)
                    .OrderBy(x => x.UpdatedAtUtc)
                    .ToList()
                    .AsReadOnly();
            }
        }

        public void Save(DeliveryJournalRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (sync)
            {
                Directory.CreateDirectory(directory);
                string target = Target(record.Command.OrderId);
                string backup = Backup(target);
                // The random suffix with FileMode.CreateNew keeps this name from colliding with
                // leftover temporary files.
                string temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
                // Serialization and encryption happen before any file is touched, so a failure
                // here leaves the existing files unchanged.
                byte[] clear = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record, Formatting.None, json));
                byte[] protectedBytes = protector.Protect(clear);
                try
                {
                    // WriteThrough and Flush(true) push the bytes to disk before the replace, so
                    // the target never points at partial content.
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        stream.Write(protectedBytes, 0, protectedBytes.Length);
                        stream.Flush(true);
                    }
                    // File.Replace needs an existing destination, so on the first save an empty
                    // placeholder is created and becomes the first .bak.
                    EnsureReplaceTarget(target);
                    File.Replace(temporary, target, backup, true);
                }
                finally
                {
                    // After a successful Replace the temporary file is gone; this removes it only
                    // when a step above failed.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }

        private void EnsureReplaceTarget(string target)
        {
            if (File.Exists(target)) return;
            try
            {
                // FileMode.CreateNew produces a zero-length file, and an IOException is ignored
                // only if another writer created the file meanwhile.
                using (var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1, FileOptions.WriteThrough))
                {
                    stream.Flush(true);
                }
            }
            catch (IOException) when (File.Exists(target))
            {
                // Конкурирующая инициализация допустима. Запись защищена блокировкой экземпляра.
            }
        }

        /// <summary>
        /// Only these four exception types become null; any other exception reaches the caller.
        /// </summary>
        private DeliveryJournalRecord TryRead(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                byte[] clear = protector.Unprotect(File.ReadAllBytes(path));
                string text = Encoding.UTF8.GetString(clear);
                return JsonConvert.DeserializeObject<DeliveryJournalRecord>(text, json);
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The "D" format gives one fixed hyphenated form, so each order id maps to exactly one
        /// file name.
        /// </summary>
        private string Target(Guid orderId) { return Path.Combine(directory, orderId.ToString("D") + Suffix); }
        private static string Backup(string target) { return target + ".bak"; }
    }
}
