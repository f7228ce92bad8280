/*
 * Admits each order id only once while it is still remembered, which makes it a bounded duplicate
 * filter. A hash set answers membership and a queue keeps arrival order, so once more than
 * Capacity ids are held the oldest are forgotten. All access is serialized on one lock.
 */
using System;
using System.Collections.Generic;

namespace EldaNix
{
    internal sealed class ClosedOrderGate
    {
        public const int DefaultCapacity = 4096;

        private readonly object _sync = new object();
        private readonly HashSet<Guid> _seen = new HashSet<Guid>();
        private readonly Queue<Guid> _insertionOrder = new Queue<Guid>();

        public ClosedOrderGate(int capacity = DefaultCapacity)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));
            Capacity = capacity;
        }

        public int Capacity { get; }

        public int Count
        {
            get
            {
                lock (_sync)
                    return _seen.Count;
            }
        }

        public bool TryEnter(Guid orderId)
        {
            lock (_sync)
            {
                if (!_seen.Add(orderId))
                    return false;
                _insertionOrder.Enqueue(orderId);
                // Eviction example with Capacity 2: after A, B and C are entered, A is dequeued
                // and dropped from the set, so a later TryEnter(A) returns true again.
                while (_insertionOrder.Count > Capacity)
                    _seen.Remove(_insertionOrder.Dequeue());
                return true;
            }
        }
    }
}
