/*
 * Serializable record of one order's loyalty payment: guest fingerprint, wallet, maximum and held
 * sums, plus transaction and source references.
 */
using System;

namespace EldaNix
{
    [Serializable]
    internal sealed class PaymentRollbackData
    {
        public Guid OrderId { get; set; }
        public string GuestFingerprint { get; set; }
        public string WalletId { get; set; }
        public long MaximumSum { get; set; }
        public string TransactionId { get; set; }
        public string SourceRefId { get; set; }
        public long HeldSum { get; set; }
    }
}
