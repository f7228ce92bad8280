using System;
using EldaNix.Models;

namespace EldaNix
{
    /// <summary>
    /// What the QR scanner has told us about the guest on the current order.
    /// <para>
    /// <see cref="Event"/>/<see cref="PayloadClass"/>/<see cref="Length"/> describe the most
    /// recent scan, never the payload itself. <see cref="Scans"/>/<see cref="Replaced"/>
    /// accumulate across the scans of the order; the whole state is dropped by
    /// <see cref="OrderLoyaltyState.ClearGuest"/>.
    /// </para>
    /// </summary>
    internal sealed class QrScanState
    {
        /// <summary>The transport event kind of the most recent scan.</summary>
        public string Event { get; set; }

        /// <summary>The class of the scanned payload. Never the payload itself.</summary>
        public string PayloadClass { get; set; }

        /// <summary>The scanned payload's size in characters.</summary>
        public int Length { get; set; }

        /// <summary>Transport events received for this order. A second one is the signal that
        /// the cashier re-scanned the loyalty QR.</summary>
        public int Scans { get; set; }

        /// <summary>True once any scan replaced an already-identified guest.</summary>
        public bool Replaced { get; set; }

        /// <summary>True when the most recent scan replaced an already-identified guest. Unlike
        /// the sticky <see cref="Replaced"/> this describes the guest bound now — a replacing
        /// scan followed by a non-replacing one must not leave the log claiming the final guest
        /// was switched.</summary>
        public bool LastReplaced { get; set; }

        /// <summary>True when the scanned payload was consumed as a loyalty code.</summary>
        public bool Consumed { get; set; }

        /// <summary>True when the scan survived a plugin restart — it was restored from the
        /// order document rather than received live.</summary>
        public bool Restored { get; set; }

        /// <summary>UTC time of the most recent scan — only its distance from the charge close is
        /// ever logged (<see cref="ToLogInfo"/>).</summary>
        public DateTime? LastScanUtc { get; set; }

        /// <summary>Builds the QR correlation fields for this order's final shadow log line.
        /// <paramref name="closedAtUtc"/> is the UTC time the charge was closed; the difference
        /// from the last scan tells whether the guest still stood at the till when he was
        /// charged, without logging a clock.</summary>
        public ShadowQrInfo ToLogInfo(DateTime? closedAtUtc) => new ShadowQrInfo
        {
            Event = Event,
            PayloadClass = PayloadClass,
            Length = Length,
            Scans = Scans,
            Replaced = LastReplaced,
            SecondsBeforeClose = closedAtUtc.HasValue && LastScanUtc.HasValue
                ? (long?)Math.Max(0L, (long)(closedAtUtc.Value - LastScanUtc.Value).TotalSeconds)
                : null,
            Consumed = Consumed,
            Restored = Restored
        };
    }

    /// <summary>
    /// Per-order loyalty state: the bound guest, what the engine said about it, and the QR scan
    /// record. Fields are read and written together under Sync, never one by one.
    /// </summary>
    internal sealed class OrderLoyaltyState
    {
        // Guards the whole per-order state object, not individual field reads/writes: callers
        // must hold it for the complete decision.
        public readonly object Sync = new object();

        /// <summary>
        /// Set only through ReplaceGuest, ClearGuest and the QR bind and restore paths, so the
        /// guest and the answers derived from it change together.
        /// </summary>
        public GuestIdentifier Guest { get; private set; }
        public System.Guid? IikoCustomerId { get; private set; }
        public string CouponCode { get; set; }
        public CalculateResponse LastCalculation { get; set; }
        public string FinalAction { get; set; }

        /// <summary>
        /// Marks who bound the current guest (for example "qr"), or null when no source is
        /// recorded. Kept distinct from the loyalty engine's <see cref="GuestIdentifier"/>.
        /// </summary>
        public string GuestSource { get; private set; }

        /// <summary>Outcome of the resolve exchange for this order, or null when no resolve is
        /// carrying the current guest. Cleared with the guest itself by <see cref="ClearGuest"/>
        /// and <see cref="ReplaceGuest"/>.</summary>
        public string GuestResolution { get; private set; }

        /// <summary>The engine's answer to "does this guest have a wallet yet". Deliberately
        /// three-valued: null means "not answered", which must be treated as unknown rather
        /// than as false.</summary>
        public bool? GuestHasWallet { get; private set; }

        /// <summary>The engine guest whose wallet-existence answer
        /// (<see cref="GuestHasWallet"/>) this is, kept separate from the
        /// transport-supplied <see cref="IikoCustomerId"/>. Cleared with the guest by
        /// <see cref="ClearGuest"/> and <see cref="ReplaceGuest"/>.</summary>
        public string ResolvedGuestId { get; private set; }

        /// <summary>
        /// QR scan state of the order. Exists from the first scan of the order; ClearGuest
        /// drops it. Null means no QR was scanned for the current guest.
        /// </summary>
        public QrScanState Qr { get; private set; }

        /// <summary>Replaces the guest and its iiko identity and source.</summary>
        /// <remarks>
        /// The QR paths pass the current <see cref="IikoCustomerId"/> so the transport event
        /// does not erase the existing iiko identity.
        /// </remarks>
        public void ReplaceGuest(
            GuestIdentifier guest, System.Guid? iikoCustomerId = default, string source = null)
        {
            // An omitted iikoCustomerId clears the iiko identity. Qr, CouponCode and FinalAction
            // are left untouched, so the scan counters survive a guest change.
            Guest = guest;
            IikoCustomerId = iikoCustomerId;
            GuestSource = source;
            // A different guest is an unknown guest until the backend says otherwise, and the
            // wallet answer and calculation made for the previous guest no longer apply.
            GuestResolution = null;
            GuestHasWallet = null;
            ResolvedGuestId = null;
            LastCalculation = null;
        }

        /// <summary>
        /// Unlike ReplaceGuest, this also drops the QR scan record, so the next scan counts from 1
        /// again. CouponCode and FinalAction are kept.
        /// </summary>
        public void ClearGuest()
        {
            Guest = null;
            IikoCustomerId = null;
            GuestSource = null;
            GuestResolution = null;
            GuestHasWallet = null;
            ResolvedGuestId = null;
            // With Qr gone, any resolve still in flight is refused by TrySetResolution, which
            // rejects a null Qr.
            Qr = null;
            LastCalculation = null;
        }

        /// <summary>
        /// The scanner bound a guest. Returns the resulting <c>Scans</c> so the log can say this
        /// was the loyalty QR the cashier re-scanned.
        /// </summary>
        /// <remarks>
        /// Caller MUST hold <see cref="Sync"/> — the method mutates the per-order state.
        /// </remarks>
        public int BindScannedGuest(
            GuestIdentifier guest, string eventKind, string payloadClass, int length,
            bool consumed, System.DateTime utcNow)
        {
            // Whether a guest already in hand was displaced: an anonymous guest, or a re-scan
            // of the same phone, displaces nobody.
            bool replaced = Guest != null && !Guest.IsAnonymous
                && !string.Equals(Guest.Phone, guest?.Phone, StringComparison.Ordinal);
            // Started from the existing state, so the counters accumulate across the scans
            // of the order.
            QrScanState next = Qr ?? new QrScanState();
            // next is the existing Qr object when there is one, so these writes land in place. Qr
            // is null here only before the first scan or after ClearGuest.
            next.Event = eventKind;
            next.PayloadClass = payloadClass;
            next.Length = length;
            next.Consumed = consumed;
            // Scans doubles as the scan sequence number, and the value returned below is what
            // TrySetResolution compares against. For example, the first scan returns 1 and a
            // re-scan returns 2. A resolve started for scan 1 is then refused.
            next.Scans++;
            // Sticky: a replacing scan followed by a non-replacing one still marks the order
            // as having switched guests; the log line takes LastReplaced.
            next.Replaced |= replaced;
            next.LastReplaced = replaced;
            next.LastScanUtc = utcNow;
            // A live scan supersedes any state restored after a restart.
            next.Restored = false;
            // Passing the current IikoCustomerId keeps it. ReplaceGuest still wipes the
            // resolution, wallet answer, resolved id and last calculation, so every scan, even of
            // the same phone, starts unresolved.
            ReplaceGuest(guest, iikoCustomerId: IikoCustomerId, source: GuestSources.Qr);
            Qr = next;
            return next.Scans;
        }

        /// <summary>Records the resolve result, but only while the scan it answers is still
        /// the most recent one. A resolve in flight across a guest change must not stamp its
        /// answer onto the guest that replaced it.</summary>
        /// <remarks>
        /// Caller MUST hold <see cref="Sync"/> — reads and writes the per-order state.
        /// </remarks>
        public bool TrySetResolution(
            int scanSeq, string resolution, bool? hasWallet, string resolvedGuestId)
        {
            // There are three ways the answer can have gone stale. ClearGuest may have dropped Qr,
            // a later scan may have raised Scans past scanSeq, or a non-QR ReplaceGuest may have
            // rebound the guest while leaving Qr in place.
            if (Qr == null || Qr.Scans != scanSeq || GuestSource != GuestSources.Qr) return false;
            GuestResolution = resolution;
            GuestHasWallet = hasWallet;
            ResolvedGuestId = resolvedGuestId;
            return true;
        }

        /// <summary>Rebinds a guest restored from the order document after a plugin restart.
        /// Caller MUST hold <see cref="Sync"/>.</summary>
        public void RestoreGuest(GuestIdentifier guest, string resolvedGuestId)
        {
            ReplaceGuest(guest, iikoCustomerId: IikoCustomerId, source: GuestSources.Qr);
            // Must follow ReplaceGuest, which nulls ResolvedGuestId. GuestHasWallet stays null,
            // meaning unknown, after a restore.
            ResolvedGuestId = resolvedGuestId;
            // A fresh record with Scans at 0 replaces any earlier counters. The next live scan
            // counts 1 and clears Restored.
            Qr = new QrScanState { Restored = true };
        }
    }
}
