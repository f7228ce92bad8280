/*
 * Decides, for each journaled delivery, whether its status should still be read and whether a
 * newly read status should be reported. Tracking lasts a fixed 48 hours from the command's
 * creation time. RequiresSdkRead gates the read and Decide classifies the result; both apply the
 * state, age and terminal-status tests in the same order, but only RequiresSdkRead also checks the
 * tracking-stopped flag. DeliveryStatusEvent carries one status change and requires non-empty
 * identifiers.
 */
using System;

namespace IxveZa.Core
{
    public static class DeliveryStatusPolling
    {
        private static readonly TimeSpan TrackingWindow = TimeSpan.FromHours(48);

        public static DeliveryStatusPollDecision Decide(
            DeliveryJournalRecord record,
            PluginDeliveryStatus? currentStatus,
            DateTime nowUtc)
        {
            if (record == null)
                throw new ArgumentNullException(nameof(record));

            // Only records in CreatedVerified whose state has already been reported are eligible.
            // Everything else is skipped before age or status is looked at.
            if (record.State != DeliveryJournalState.CreatedVerified || !record.StateReported)
                return DeliveryStatusPollDecision.Skip;

            // The age test is strictly greater than: a record created at 10:00 and checked exactly
            // 48 hours later is still tracked, while one minute later it stops. Both sides are
            // converted to UTC, so a value with unspecified kind is treated as local time.
            if (nowUtc.ToUniversalTime() - record.Command.CreationTime.ToUniversalTime() > TrackingWindow)
                return DeliveryStatusPollDecision.StopTrackingTooOld;

            if (IsTerminal(record.LastReportedDeliveryStatus))
                return DeliveryStatusPollDecision.StopTrackingTerminal;

            if (!currentStatus.HasValue)
                return DeliveryStatusPollDecision.NoChange;

            // The enum's name text is compared ordinally and case-sensitively with the last
            // reported string. So a null last status with a current value yields Report.
            return string.Equals(
                record.LastReportedDeliveryStatus,
                currentStatus.Value.ToString(),
                StringComparison.Ordinal)
                ? DeliveryStatusPollDecision.NoChange
                : DeliveryStatusPollDecision.Report;
        }

        public static bool RequiresSdkRead(DeliveryJournalRecord record, DateTime nowUtc)
        {
            if (record == null)
                throw new ArgumentNullException(nameof(record));

            if (record.DeliveryStatusTrackingStopped ||
                record.State != DeliveryJournalState.CreatedVerified ||
                !record.StateReported)
            {
                return false;
            }

            if (nowUtc.ToUniversalTime() - record.Command.CreationTime.ToUniversalTime() > TrackingWindow)
                return false;

            return !IsTerminal(record.LastReportedDeliveryStatus);
        }

        /// <summary>
        /// Null, or any text other than these three exact strings, is not terminal.
        /// </summary>
        private static bool IsTerminal(string status)
        {
            return string.Equals(status, "Delivered", StringComparison.Ordinal)
                || string.Equals(status, "Closed", StringComparison.Ordinal)
                || string.Equals(status, "Cancelled", StringComparison.Ordinal);
        }
    }

    public sealed class DeliveryStatusEvent
    {
        public DeliveryStatusEvent(Guid backendOrderId, Guid eventId, PluginDeliveryStatus status, DateTime occurredAtUtc)
        {
            if (backendOrderId == Guid.Empty)
                throw new ArgumentException("Backend order ID is required.", nameof(backendOrderId));

            if (eventId == Guid.Empty)
                throw new ArgumentException("Event ID is required.", nameof(eventId));

            // Local and Utc kinds are both accepted and stored as given; only an unspecified kind
            // is rejected.
            if (occurredAtUtc.Kind == DateTimeKind.Unspecified)
                throw new ArgumentException("OccurredAtUtc must carry an explicit kind.", nameof(occurredAtUtc));

            BackendOrderId = backendOrderId;
            EventId = eventId;
            Status = status;
            OccurredAtUtc = occurredAtUtc;
        }

        public Guid BackendOrderId { get; }

        public Guid EventId { get; }

        public PluginDeliveryStatus Status { get; }

        public DateTime OccurredAtUtc { get; }
    }
}
