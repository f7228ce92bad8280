/*
 * Exception carrying only a message, thrown when a delivery-backend HTTP call fails.
 */
using System;

namespace IxveZa.Infrastructure
{
    public sealed class DeliveryBackendException : Exception
    {
        public DeliveryBackendException(string message) : base(message) { }
    }
}
