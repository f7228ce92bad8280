/*
 * Declares string names for the states of a cash-session run and two interfaces: one creates,
 * finds and pays iikoFront orders linked to a run id, the other turns journal bytes into protected
 * bytes and back.
 */
using System;
using Resto.Front.Api.Data.Orders;

namespace EldaNix
{
    /// <summary>
    /// Each state is a plain lowercase string constant, so states can be stored and compared as
    /// text.
    /// </summary>
    internal static class G8CashSessionStates
    {
        public const string Prepared = "prepared";
        public const string CleanupSending = "cleanup_sending";
        public const string Cleaned = "cleaned";
        public const string OpenSending = "open_session_sending";
        public const string SessionOpened = "session_opened";
        public const string CanaryRunning = "canary_running";
        public const string CanaryVerified = "canary_verified";
        public const string CloseSending = "close_session_sending";
        public const string Complete = "complete";
        public const string Unknown = "unknown";
        public const string FailedFinal = "failed_final";
    }

    /// <summary>
    /// Both lookup members take the run id, so an order can be matched to its run whether it is
    /// still open or is a past order carrying the run's marker.
    /// </summary>
    internal interface IG8IikoAdapter
    {
        IOrder CreateOrder(G8ExecutionPlan plan);
        IOrder FindOpenOrderByRun(Guid runId);
        bool IsPastOrderWithMarker(Guid orderId, Guid runId);
        void PayOrder(IOrder order);
    }

    internal interface IG8JournalProtector
    {
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] encrypted);
    }
}
