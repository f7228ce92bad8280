/*
 * Holds the stored state of one delivery ingestion attempt as an immutable record. It also defines
 * an event type that carries an order-state notification and an exception for backend conflicts.
 * Each change to a record goes through a With or Mark method that builds a new instance, copies
 * the fields not being replaced and stamps UpdatedAtUtc with the caller's time, so callers must
 * keep the returned object. Only the command is null-checked; fingerprints, detail and status text
 * may be null.
 */
using System;

namespace IxveZa.Core
{
    /// <summary>
    /// Durable platform-independent state of a delivery ingestion attempt.
    /// </summary>
    public sealed class DeliveryJournalRecord
    {
        public DeliveryJournalRecord(
            DeliveryClaimCommand command,
            DeliveryJournalState state,
            string expectedFingerprint,
            string actualFingerprint,
            string detail,
            DateTime updatedAtUtc,
            bool stateReported = false,
            string lastReportedDeliveryStatus = null,
            DateTime? lastReportedDeliveryStatusAtUtc = null,
            bool deliveryStatusTrackingStopped = false,
            int deliveryStatusSequence = 0)
        {
            // Command is the only argument checked, and a null command throws
            // ArgumentNullException. Every other value is stored as given, including a default
            // DateTime or a null fingerprint.
            Command = command ?? throw new ArgumentNullException(nameof(command));
            State = state;
            ExpectedFingerprint = expectedFingerprint;
            ActualFingerprint = actualFingerprint;
            Detail = detail;
            UpdatedAtUtc = updatedAtUtc;
            StateReported = stateReported;
            LastReportedDeliveryStatus = lastReportedDeliveryStatus;
            LastReportedDeliveryStatusAtUtc = lastReportedDeliveryStatusAtUtc;
            DeliveryStatusTrackingStopped = deliveryStatusTrackingStopped;
            DeliveryStatusSequence = deliveryStatusSequence;
        }

        public DeliveryClaimCommand Command { get; }
        public DeliveryJournalState State { get; }
        public string ExpectedFingerprint { get; }
        public string ActualFingerprint { get; }
        public string Detail { get; }
        public DateTime UpdatedAtUtc { get; }
        /// <summary>
        /// Set to true only by MarkReported and reset to false by With. WithCommand and the two
        /// delivery-status methods carry it over unchanged.
        /// </summary>
        public bool StateReported { get; }
        public string LastReportedDeliveryStatus { get; }
        public DateTime? LastReportedDeliveryStatusAtUtc { get; }
        public bool DeliveryStatusTrackingStopped { get; }
        /// <summary>
        /// Stored exactly as passed to WithReportedDeliveryStatus; no method here compares a new
        /// sequence with the current one.
        /// </summary>
        public int DeliveryStatusSequence { get; }

        /// <summary>
        /// Records a state transition: replaces State, ActualFingerprint and Detail, keeps Command,
        /// ExpectedFingerprint and every delivery-status field, and forces StateReported to false.
        /// A record that was marked reported therefore comes back unreported until MarkReported is
        /// called on the returned instance.
        /// </summary>
        public DeliveryJournalRecord With(
            DeliveryJournalState state,
            string actualFingerprint,
            string detail,
            DateTime nowUtc)
        {
            return new DeliveryJournalRecord(
                Command, state, ExpectedFingerprint, actualFingerprint, detail, nowUtc, false,
                LastReportedDeliveryStatus, LastReportedDeliveryStatusAtUtc,
                DeliveryStatusTrackingStopped, DeliveryStatusSequence);
        }

        /// <summary>
        /// Replaces only the command and the timestamp; state, both fingerprints, the reported flag
        /// and the status fields carry over. The constructor still rejects a null command here.
        /// </summary>
        public DeliveryJournalRecord WithCommand(DeliveryClaimCommand command, DateTime nowUtc)
        {
            return new DeliveryJournalRecord(
                command, State, ExpectedFingerprint, ActualFingerprint, Detail, nowUtc, StateReported,
                LastReportedDeliveryStatus, LastReportedDeliveryStatusAtUtc,
                DeliveryStatusTrackingStopped, DeliveryStatusSequence);
        }

        /// <summary>
        /// Sets StateReported to true for the current state; apart from UpdatedAtUtc nothing else
        /// changes.
        /// </summary>
        public DeliveryJournalRecord MarkReported(DateTime nowUtc)
        {
            return new DeliveryJournalRecord(
                Command, State, ExpectedFingerprint, ActualFingerprint, Detail, nowUtc, true,
                LastReportedDeliveryStatus, LastReportedDeliveryStatusAtUtc,
                DeliveryStatusTrackingStopped, DeliveryStatusSequence);
        }

        /// <summary>
        /// Stores the status text, the time it occurred and its sequence together. UpdatedAtUtc
        /// gets nowUtc, kept separate from occurredAtUtc, while StateReported and the
        /// tracking-stopped flag are copied forward.
        /// </summary>
        public DeliveryJournalRecord WithReportedDeliveryStatus(
            string status, DateTime occurredAtUtc, DateTime nowUtc, int sequence)
        {
            return new DeliveryJournalRecord(
                Command, State, ExpectedFingerprint, ActualFingerprint, Detail, nowUtc, StateReported,
                status, occurredAtUtc, DeliveryStatusTrackingStopped, sequence);
        }

        /// <summary>
        /// Sets DeliveryStatusTrackingStopped to true. None of the other methods takes this flag as
        /// an argument, so once set it is copied forward by every later change.
        /// </summary>
        public DeliveryJournalRecord WithDeliveryStatusTrackingStopped(DateTime nowUtc)
        {
            return new DeliveryJournalRecord(
                Command, State, ExpectedFingerprint, ActualFingerprint, Detail, nowUtc, StateReported,
                LastReportedDeliveryStatus, LastReportedDeliveryStatusAtUtc, true,
                DeliveryStatusSequence);
        }
    }

    /// <summary>
    /// Correlated iiko order-state notification.
    /// </summary>
    public sealed class DeliveryStateEvent
    {
        /// <summary>
        /// Stores every argument as given without validation, so empty Guids and null strings pass
        /// through unchanged.
        /// </summary>
        public DeliveryStateEvent(
            Guid eventId, Guid backendOrderId, string source, DeliveryJournalState state,
            string claimToken, string detailCode, Guid iikoOrderId, Guid iikoDeliveryId,
            bool reconciliation)
        {
            EventId = eventId;
            BackendOrderId = backendOrderId;
            Source = source;
            State = state;
            ClaimToken = claimToken;
            DetailCode = detailCode;
            IikoOrderId = iikoOrderId;
            IikoDeliveryId = iikoDeliveryId;
            Reconciliation = reconciliation;
        }

        public Guid EventId { get; }
        public Guid BackendOrderId { get; }
        public string Source { get; }
        public DeliveryJournalState State { get; }
        public string ClaimToken { get; }
        public string DetailCode { get; }
        public Guid IikoOrderId { get; }
        public Guid IikoDeliveryId { get; }
        public bool Reconciliation { get; }
    }

    /// <summary>
    /// Carries only a message, with no inner exception or extra data.
    /// </summary>
    public sealed class DeliveryBackendConflictException : Exception
    {
        public DeliveryBackendConflictException(string message) : base(message) { }
    }
}
