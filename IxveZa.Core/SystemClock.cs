/*
 * Supplies IClock's current time directly from DateTime.UtcNow.
 */
using System;

namespace IxveZa.Core
{
    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }
}
