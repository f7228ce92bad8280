/*
 * Pushes the front's active street list to a backend at most once per configured number of hours.
 * The upload is skipped when the snapshot is unchanged or too large. StreetSyncStateStore
 * persists, as JSON in the journal directory, the last attempt time and the hash and time of the
 * last successful upload. StreetSyncRunner loads that state and records the attempt before reading
 * streets. It saves the new hash only after the backend call returns.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxveZa.Core;

namespace IxveZa.Front
{
    internal sealed class StreetSyncState
    {
        public string LastSuccessfulHash { get; set; }
        public DateTime? LastSuccessfulSnapshotAtUtc { get; set; }
        public DateTime? LastAttemptAtUtc { get; set; }
    }

    internal sealed class StreetSyncStateStore
    {
        private readonly string path;

        public StreetSyncStateStore(string journalDirectory)
        {
            if (string.IsNullOrWhiteSpace(journalDirectory)) throw new ArgumentNullException("journalDirectory");
            path = Path.Combine(journalDirectory, "street-sync-state.json");
        }

        /// <summary>
        /// A read, access or JSON failure, or a file containing JSON null, yields a fresh state
        /// with no attempt time, so the next sync runs at once instead of the plugin failing.
        /// </summary>
        public StreetSyncState Load()
        {
            try
            {
                return File.Exists(path)
                    ? JsonConvert.DeserializeObject<StreetSyncState>(File.ReadAllText(path)) ?? new StreetSyncState()
                    : new StreetSyncState();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException)
            {
                return new StreetSyncState();
            }
        }

        public void Save(StreetSyncState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            // Writes to a uniquely named temp file and then replaces or moves it over the state
            // file, so the state file is swapped in whole rather than rewritten in place.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temp, JsonConvert.SerializeObject(state, Formatting.None));
                if (File.Exists(path)) File.Replace(temp, path, null, true);
                else File.Move(temp, path);
            }
            finally
            {
                // Removes the temp file when the write or swap failed. After a successful swap it
                // no longer exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    internal sealed class StreetSyncRunner
    {
        /// <summary>
        /// Caps on street count and on the UTF-8 size of the serialized snapshot; 8 * 1024 * 1024
        /// is 8,388,608 bytes.
        /// </summary>
        private const int MaxStreetCount = 50000;
        private const int MaxSnapshotBytes = 8 * 1024 * 1024;
        private readonly IStreetCatalog catalog;
        private readonly IStreetSyncBackend backend;
        private readonly StreetSyncStateStore stateStore;
        private readonly int syncHours;
        private readonly IClock clock;
        private readonly Action<string> logWarning;
        /// <summary>
        /// Set after one oversize warning, so a snapshot that stays too large logs once per runner
        /// instance rather than on every due attempt. The first snapshot within the caps resets it.
        /// </summary>
        private bool oversizeWarningLogged;

        public StreetSyncRunner(
            IStreetCatalog catalog,
            IStreetSyncBackend backend,
            StreetSyncStateStore stateStore,
            int syncHours,
            IClock clock,
            Action<string> logWarning = null)
        {
            this.catalog = catalog ?? throw new ArgumentNullException("catalog");
            this.backend = backend ?? throw new ArgumentNullException("backend");
            this.stateStore = stateStore ?? throw new ArgumentNullException("stateStore");
            if (syncHours < 1 || syncHours > 168) throw new ArgumentOutOfRangeException("syncHours");
            this.syncHours = syncHours;
            this.clock = clock ?? throw new ArgumentNullException("clock");
            this.logWarning = logWarning;
        }

        public async Task SyncOnceAsync(CancellationToken cancellationToken)
        {
            var now = clock.UtcNow.ToUniversalTime();
            var state = stateStore.Load();
            // Throttles on the last attempt, not the last success. For example, with syncHours 6
            // and an attempt at 09:00, every call before 15:00 returns at once, even if that
            // attempt failed; a call at exactly 15:00 proceeds.
            if (state.LastAttemptAtUtc.HasValue && now - state.LastAttemptAtUtc.Value.ToUniversalTime() < TimeSpan.FromHours(syncHours)) return;
            // The attempt is saved before reading or uploading, so a crash, oversize skip or
            // backend failure still waits a full interval before the next try.
            state.LastAttemptAtUtc = now;
            stateStore.Save(state);

            var items = catalog.ReadActive();
            var serialized = JsonConvert.SerializeObject(items);
            var utf8ByteCount = System.Text.Encoding.UTF8.GetByteCount(serialized);
            // An oversize snapshot leaves the saved hash untouched and is not uploaded.
            if (items.Count > MaxStreetCount || utf8ByteCount > MaxSnapshotBytes)
            {
                WarnOversize(items.Count, utf8ByteCount);
                return;
            }
            oversizeWarningLogged = false;
            var hash = StreetSnapshotHash.Compute(items);
            // Content equal by hash to the last successful upload needs no backend call.
            if (string.Equals(state.LastSuccessfulHash, hash, StringComparison.Ordinal)) return;
            // The hash and success time are saved only after the backend call completes. If it
            // throws or is cancelled, the old hash stays and the next due attempt uploads again.
            await backend.SyncStreetsAsync(items, now, cancellationToken).ConfigureAwait(false);
            state.LastSuccessfulHash = hash;
            state.LastSuccessfulSnapshotAtUtc = now;
            stateStore.Save(state);
        }

        private void WarnOversize(int streetCount, int byteCount)
        {
            if (oversizeWarningLogged) return;
            oversizeWarningLogged = true;
            // The flag is set even without a logger. Any exception from the logger is swallowed,
            // so a failing logger does not abort the sync.
            if (logWarning == null) return;
            try
            {
                logWarning("IxveZa: street snapshot exceeds local cap; sync skipped|streetCount=" + streetCount + "|maxStreetCount=" + MaxStreetCount +
                           "|utf8Bytes=" + byteCount + "|maxUtf8Bytes=" + MaxSnapshotBytes);
            }
            catch
            {
            }
        }
    }
}
