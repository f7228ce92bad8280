/*
 * Stores one run's execution record as a protected, sequence-numbered file, keeps the previous
 * copy as a .bak, and appends every saved record to a JSON-lines audit file. Save reads the
 * current record through Load and checks that the same run owns it and that CanAdvance allows the
 * state change. It then raises the sequence, protects the serialized JSON and swaps it in through
 * a temporary file. Load picks the valid main or backup copy with the higher sequence, and throws
 * rather than return null when state files exist but none can be read. Public work runs under one
 * lock, and Save re-enters it through Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace EldaNix
{
    /// <summary>Protected durable journal with a previous-file fallback and an append-only audit journal.</summary>
    internal sealed class G8ExecutionJournal
    {
        /// <summary>
        /// Default record name when no run key is given; a run key gives both the record and the
        /// audit file per-run names.
        /// </summary>
        private const string FileName = "telmedex-loyalty-g8-execution.bin";
        private readonly string path;
        private readonly string backupPath;
        private readonly string auditPath;
        /// <summary>
        /// Turns serialized bytes into stored bytes and back; Unprotect failures are caught in
        /// TryRead.
        /// </summary>
        private readonly IG8JournalProtector protector;
        private readonly object sync = new object();

        public G8ExecutionJournal(string stateDirectory = null, string runKey = null, IG8JournalProtector protector = null)
        {
            string directory = stateDirectory ?? GetStateDirectory();
            Directory.CreateDirectory(directory);
            string fileName = FileName;
            // A null or whitespace run key keeps the default names; any other key must parse as a
            // non-empty GUID, or the constructor throws after the directory is already created.
            if (!string.IsNullOrWhiteSpace(runKey))
            {
                Guid parsedRunKey;
                if (!Guid.TryParse(runKey, out parsedRunKey) || parsedRunKey == Guid.Empty)
                {
                    throw new ArgumentException("G8 journal run key is not a UUID.", "runKey");
                }

                // The "D" format gives one lowercase hyphenated spelling, so a braced or
                // upper-case form of the same GUID maps to the same file.
                fileName = "telmedex-loyalty-g8-execution-" + parsedRunKey.ToString("D") + ".bin";
            }

            path = Path.Combine(directory, fileName);
            // During File.Replace the previous main file is moved here, so the backup always
            // trails the main file by one save.
            backupPath = path + ".bak";
            auditPath = Path.Combine(directory, string.IsNullOrWhiteSpace(runKey)
                ? "telmedex-loyalty-g8-audit.jsonl"
                : "telmedex-loyalty-g8-audit-" + Guid.Parse(runKey).ToString("D") + ".jsonl");
            this.protector = protector ?? new G8DpapiJournalProtector();
        }

        public G8ExecutionRecord Load()
        {
            lock (sync)
            {
                // Unreadable or invalid copies come back as null and drop out. Example: main at
                // sequence 7 is corrupt and backup at 6 is valid, so 6 is returned; if both are
                // valid, 7 wins.
                G8ExecutionRecord result = new[] { TryRead(path), TryRead(backupPath) }
                    .Where(IsValid)
                    .OrderByDescending(value => value.Sequence)
                    .FirstOrDefault();
                // Null is returned only when no artifact exists at all; a leftover .tmp or an
                // audit file alone is enough to force this exception instead of a fresh start.
                if (result == null && HasStateArtifacts())
                {
                    throw new InvalidDataException("G8 execution state exists but no valid journal copy can be read; manual review is required.");
                }
                return result;
            }
        }

        private bool HasStateArtifacts()
        {
            return File.Exists(path)
                || File.Exists(backupPath)
                || File.Exists(path + ".tmp")
                || File.Exists(auditPath);
        }

        public G8ExecutionRecord Save(G8ExecutionRecord value)
        {
            // Checked before taking the lock, so an incomplete record never touches the files.
            if (!IsValid(value)) throw new InvalidDataException("G8 execution journal record is incomplete.");
            lock (sync)
            {
                // Monitor locks are re-entrant, so this nested Load on the same thread does not
                // block.
                G8ExecutionRecord current = Load();
                if (current != null && current.RunId != value.RunId)
                {
                    throw new InvalidOperationException("Another G8 run already owns the execution journal.");
                }
                if (current != null && !CanAdvance(current, value))
                {
                    throw new InvalidOperationException("Unsafe G8 state transition " + current.State + " -> " + value.State + ".");
                }
                // The first save gets sequence 1. Sequence and UpdatedAtUtc are set on the
                // caller's own object.
                value.Sequence = (current?.Sequence ?? 0) + 1;
                value.UpdatedAtUtc = DateTime.UtcNow;

                byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.None));
                byte[] protectedContent = protector.Protect(content);
                // The record is made durable before the audit line is written; if the append
                // throws, the new record is already on disk while the caller sees an exception.
                WriteThroughAtomic(protectedContent);
                AppendAudit(value);
                // Returns a JSON round-tripped copy, separate from the object passed in.
                return Clone(value);
            }
        }

        private static bool CanAdvance(G8ExecutionRecord current, G8ExecutionRecord next)
        {
            // The plan hash must never change, and an order id may go from empty to set but never
            // switch between two non-empty values.
            if (current.PlanSha256 != next.PlanSha256
                || (current.OrderId != Guid.Empty && next.OrderId != Guid.Empty && current.OrderId != next.OrderId))
            {
                return false;
            }
            if (current.PayOrderInvoked && !next.PayOrderInvoked) return false;
            // From Unknown only three moves pass: staying Unknown; Verified when the detail is
            // accrual_outcome_unknown, PayOrder was invoked and the order id is unchanged; or
            // Closed with PayOrder invoked and the same order.
            if (current.State == G8ExecutionStates.Unknown)
            {
                return current.State == next.State
                    || (string.Equals(current.Detail, "accrual_outcome_unknown", StringComparison.Ordinal)
                        && next.State == G8ExecutionStates.Verified
                        && current.PayOrderInvoked
                        && next.PayOrderInvoked
                        && current.OrderId != Guid.Empty
                        && next.OrderId == current.OrderId)
                    || (current.PayOrderInvoked
                        && current.OrderId != Guid.Empty
                        && next.State == G8ExecutionStates.Closed
                        && next.PayOrderInvoked
                        && next.OrderId == current.OrderId);
            }
            // Terminal states, as decided by IsTerminal, accept only a repeat of themselves.
            if (G8ExecutionStates.IsTerminal(current.State)) return current.State == next.State;
            // Forward moves for the other states. Example: Created to Unknown is refused because
            // Created lists only CloseSending and FailedFinal, while any same-state save passes.
            var allowed = new Dictionary<string, string[]>
            {
                { G8ExecutionStates.Prepared, new[] { G8ExecutionStates.CreateSending, G8ExecutionStates.FailedFinal } },
                { G8ExecutionStates.CreateSending, new[] { G8ExecutionStates.Created, G8ExecutionStates.Unknown, G8ExecutionStates.FailedFinal } },
                { G8ExecutionStates.Created, new[] { G8ExecutionStates.CloseSending, G8ExecutionStates.FailedFinal } },
                { G8ExecutionStates.CloseSending, new[] { G8ExecutionStates.Closed, G8ExecutionStates.Unknown, G8ExecutionStates.FailedFinal } },
                { G8ExecutionStates.Closed, new[] { G8ExecutionStates.AccrueSending, G8ExecutionStates.Unknown, G8ExecutionStates.FailedFinal } },
                { G8ExecutionStates.AccrueSending, new[] { G8ExecutionStates.Verified, G8ExecutionStates.Unknown, G8ExecutionStates.FailedFinal } }
            };
            string[] nextStates;
            return current.State == next.State
                || (allowed.TryGetValue(current.State, out nextStates) && nextStates.Contains(next.State));
        }

        private G8ExecutionRecord TryRead(string candidate)
        {
            // Any read, unprotect or JSON failure is logged with the file name only and yields
            // null, so Load can fall back to the other copy.
            if (!File.Exists(candidate)) return null;
            try
            {
                byte[] protectedContent = File.ReadAllBytes(candidate);
                byte[] content = protector.Unprotect(protectedContent);
                return JsonConvert.DeserializeObject<G8ExecutionRecord>(Encoding.UTF8.GetString(content));
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("EldaNix: unreadable G8 journal copy " + Path.GetFileName(candidate) + ": " + exception.Message);
                return null;
            }
        }

        private void WriteThroughAtomic(byte[] content)
        {
            string temporary = path + ".tmp";
            // The bytes are written through and flushed to disk before the swap, so a crash leaves
            // at worst a stray .tmp and the old main intact.
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(content, 0, content.Length);
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(path))
            {
                File.Replace(temporary, path, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                // The first save has no main file to replace, so no backup exists until the second
                // save.
                File.Move(temporary, path);
            }
        }

        private void AppendAudit(G8ExecutionRecord value)
        {
            // Each audit line is one JSON object holding the chosen fields, terminated by a
            // newline.
            string line = JsonConvert.SerializeObject(new
            {
                value.Sequence,
                value.RunId,
                value.PlanSha256,
                value.State,
                value.OrderId,
                value.PayOrderInvoked,
                value.UpdatedAtUtc,
                value.Detail
            }, Formatting.None) + Environment.NewLine;
            byte[] line_bytes = Encoding.UTF8.GetBytes(line);
            // FileShare.Read lets other readers view the audit file while it is being appended.
            using (FileStream stream = new FileStream(auditPath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Write(line_bytes, 0, line_bytes.Length);
                stream.Flush(flushToDisk: true);
            }
        }

        private static bool IsValid(G8ExecutionRecord value)
        {
            // Example: a 63-character plan hash or a blank state is rejected; a Sequence of 0
            // still passes.
            return value != null
                && value.RunId != Guid.Empty
                && value.Sequence >= 0
                && !string.IsNullOrWhiteSpace(value.PlanSha256)
                && value.PlanSha256.Length == 64
                && !string.IsNullOrWhiteSpace(value.State);
        }

        private static G8ExecutionRecord Clone(G8ExecutionRecord value)
        {
            // A JSON round trip gives a separate object; null stays null.
            return value == null ? null : JsonConvert.DeserializeObject<G8ExecutionRecord>(JsonConvert.SerializeObject(value));
        }

        private static string GetStateDirectory()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Throws rather than build a path under an empty base directory.
            if (string.IsNullOrWhiteSpace(local)) throw new InvalidOperationException("Local application data directory is unavailable.");
            return Path.Combine(local, "Telmedex", "EldaNix");
        }
    }
}
