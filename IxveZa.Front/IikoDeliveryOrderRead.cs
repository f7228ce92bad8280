/*
 * Runs a read so that one failure, an InvalidOperationException whose message equals the constant
 * exactly under ordinal comparison, yields default(T) instead of throwing; a null delegate and
 * every other exception still throw.
 */
using System;

namespace IxveZa.Front
{
    internal static class IikoDeliveryOrderRead
    {
        private const string MissingCommonEntityMessage = "CommonEntity '00000000-0000-0000-0000-000000000000' not found";

        internal static T TryGet<T>(Func<T> read)
        {
            if (read == null) throw new ArgumentNullException("read");
            try { return read(); }
            catch (System.InvalidOperationException exception) when (IsMissingOrder(exception)) { return default(T); }
        }

        private static bool IsMissingOrder(System.InvalidOperationException exception)
        {
            return string.Equals(exception.Message, MissingCommonEntityMessage, StringComparison.Ordinal);
        }
    }
}
