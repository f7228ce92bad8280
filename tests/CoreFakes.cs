using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveZa.Core;

namespace Backend.Tests
{
    internal sealed class FakeClock : IClock
    {
        /// <summary>
        /// UtcNow is settable so tests can move time forward between polls.
        /// </summary>
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    }

    internal sealed class MemoryJournal : IDeliveryJournal
    {
        public readonly Dictionary<Guid, DeliveryJournalRecord> Records = new Dictionary<Guid, DeliveryJournalRecord>();
        public DeliveryJournalRecord TryLoad(Guid orderId) { DeliveryJournalRecord r; return Records.TryGetValue(orderId, out r) ? r : null; }
        /// <summary>
        /// LoadAll returns a new list, so callers can save while iterating over it.
        /// </summary>
        public IReadOnlyList<DeliveryJournalRecord> LoadAll() { return Records.Values.ToList(); }
        /// <summary>
        /// Save replaces any earlier record with the same OrderId, so only the latest state per
        /// order is kept.
        /// </summary>
        public void Save(DeliveryJournalRecord record) { Records[record.Command.OrderId] = record; }
    }

    internal sealed class FakeBackend : IDeliveryBackend, IDeliveryStatusBackend
    {
        public readonly Queue<DeliveryClaimCommand> Claims = new Queue<DeliveryClaimCommand>();
        public readonly List<DeliveryStateEvent> Events = new List<DeliveryStateEvent>();
        public readonly List<DeliveryStatusEvent> Statuses = new List<DeliveryStatusEvent>();
        /// <summary>
        /// When set, reporting this state throws DeliveryBackendConflictException, and that event
        /// is not added to Events.
        /// </summary>
        public DeliveryJournalState? ConflictOn;

        public Task<DeliveryClaimCommand> ClaimAsync(CancellationToken cancellationToken)
        {
            // An empty queue yields null, which the processor treats as having no claim.
            return Task.FromResult(Claims.Count == 0 ? null : Claims.Dequeue());
        }

        public Task ReportStateAsync(DeliveryStateEvent stateEvent, CancellationToken cancellationToken)
        {
            if (ConflictOn == stateEvent.State) throw new DeliveryBackendConflictException("409");
            Events.Add(stateEvent);
            return Task.FromResult(0);
        }

        public Task ReportDeliveryStatusAsync(DeliveryStatusEvent statusEvent, CancellationToken cancellationToken)
        {
            Statuses.Add(statusEvent);
            return Task.FromResult(0);
        }

        public string Trail()
        {
            // The trail gives one "wire_state:DETAIL" pair per reported event, for example
            // "prepared:MAPPING_READY", in the order they were reported.
            return string.Join(",", Events.Select(x => DeliveryProcessor.ToWireState(x.State) + ":" + x.DetailCode));
        }
    }

    /// <summary>An iiko stand-in in memory: creates the snapshot a command describes.</summary>
    internal sealed class FakePos : IDeliveryPosGateway
    {
        public readonly Dictionary<Guid, DeliverySnapshot> Orders = new Dictionary<Guid, DeliverySnapshot>();
        /// <summary>
        /// This counts every submit attempt, including ones that then throw.
        /// </summary>
        public int Submits;
        public bool ThrowOnSubmit;
        /// <summary>
        /// GuestNameOverride stores a different guest name in the snapshot, so its content no
        /// longer matches the fingerprint.
        /// </summary>
        public string GuestNameOverride;
        /// <summary>
        /// When set, checkout resolution throws with this detail code. Otherwise the plan is
        /// NotApplicable.
        /// </summary>
        public string RejectWith;

        public Task<DeliverySnapshot> TryReadAsync(DeliveryClaimCommand command, CancellationToken cancellationToken)
        {
            DeliverySnapshot snapshot;
            return Task.FromResult(Orders.TryGetValue(command.OrderId, out snapshot) ? snapshot : null);
        }

        public Task<CheckoutPlan> ResolveCheckoutPlanAsync(DeliveryClaimCommand command, CancellationToken cancellationToken)
        {
            if (RejectWith != null) throw new CheckoutRejectedException(RejectWith);
            return Task.FromResult(CheckoutPlan.NotApplicable);
        }

        public Task SubmitCreateOnceAsync(DeliveryClaimCommand command, string expectedFingerprint, CheckoutPlan resolvedPlan, CancellationToken cancellationToken)
        {
            Submits++;
            // The counter is already incremented, so a timed-out submit still counts as sent, and
            // no order is stored.
            if (ThrowOnSubmit) throw new TimeoutException("host did not answer");
            Orders[command.OrderId] = Snapshot(command, expectedFingerprint, GuestNameOverride);
            return Task.FromResult(0);
        }

        /// <summary>
        /// This copies the command's fields into a snapshot and adds the given hash under the
        /// command-hash key, the state a successful create leaves behind.
        /// </summary>
        public static DeliverySnapshot Snapshot(DeliveryClaimCommand c, string hash, string guestName = null)
        {
            return new DeliverySnapshot(c.OrderId, c.DeliveryId, c.OrderTypeId, c.ExternalNumber, c.OriginName,
                c.Guest.Id, guestName ?? c.Guest.Name,
                c.Products.Select(p => new SnapshotProduct(p.ItemId, p.ProductId, p.Amount,
                    p.Modifiers.Select(m => new SnapshotModifier(m.ItemId, m.ProductId, m.ProductGroupId, m.Amount)))),
                c.PublicExternalData.Concat(new[] { new ExternalDataItem(DeliveryFingerprint.CommandHashExternalDataKey, hash) }));
        }
    }
}
