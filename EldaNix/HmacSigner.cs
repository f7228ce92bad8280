using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EldaNix
{
    /// <summary>
    /// Produces the HMAC-SHA256 request signature the Loyalty engine verifies. The signature
    /// string covers <c>{timestamp}.{body}</c> so a captured signature cannot be replayed later
    /// under a different timestamp and a malleated body fails verification; the signing key is
    /// the UTF-8 encoding of the shared secret.
    /// </summary>
    internal sealed class HmacSigner
    {
        private readonly string _keyId;
        private readonly byte[] _secretBytes;

        // Process-wide last-assigned signing timestamp, in Unix-epoch milliseconds. Serialized via
        // Interlocked (no explicit lock) and shared across every HmacSigner instance.
        private static long s_lastTimestampMs;

        // Backward DateTime.UtcNow corrections larger than this are treated as an operator/NTP
        // clock adjustment and jump to real time.
        private const long MaxBackwardClockStepMs = 1000L;

        public HmacSigner(string keyId, string secret)
        {
            if (string.IsNullOrWhiteSpace(keyId))
            {
                // Whitespace-only values are rejected as well, and are reported as
                // ArgumentNullException.
                throw new ArgumentNullException(nameof(keyId));
            }
            if (string.IsNullOrWhiteSpace(secret))
            {
                throw new ArgumentNullException(nameof(secret));
            }

            _keyId = keyId;
            // The HMAC key is the UTF-8 bytes of the secret, encoded once per instance.
            _secretBytes = Encoding.UTF8.GetBytes(secret);
        }

        /// <summary>
        /// Stamps the outgoing <paramref name="request"/> with <c>X-Telmedex-Key</c>,
        /// <c>X-Telmedex-Timestamp</c> (current Unix-epoch milliseconds as an integer string),
        /// and <c>X-Telmedex-Signature</c> (<c>sha256=&lt;lowercase hex&gt;</c> over
        /// <c>{timestamp}.{bodyString}</c>).
        /// </summary>
        public void SignRequest(HttpRequestMessage request, string bodyString)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The signed string is built literally from {timestamp}.{body}; coalesce null
            // to empty so a body-less request (e.g. GET) signs the same as an empty body.
            bodyString = bodyString ?? string.Empty;

            // Strictly-monotonic, process-wide timestamp in Unix-epoch milliseconds, normally
            // just the current time. The system clock advances in coarse ticks, so consecutive
            // requests can read the same value, and two requests with an identical timestamp
            // and byte-identical body would produce byte-identical signatures. NextTimestampMs
            // advances a same-or-earlier reading by exactly 1 ms, and treats only a backward
            // correction larger than MaxBackwardClockStepMs as an operator/NTP clock adjustment
            // that jumps to real time.
            long timestampMs = NextTimestampMs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Invariant culture keeps the timestamp text independent of the machine's locale, so
            // it matches the signed string exactly.
            string timestampValue = timestampMs.ToString(CultureInfo.InvariantCulture);

            // For timestamp 12345 and body {} the signed string is "12345.{}". An empty body gives
            // "12345.".
            string signedString = timestampValue + "." + bodyString;
            byte[] dataBytes = Encoding.UTF8.GetBytes(signedString);

            string hex;
            // A new HMACSHA256 is created per call, so concurrent SignRequest calls share no hash
            // state.
            using (HMACSHA256 hmac = new HMACSHA256(_secretBytes))
            {
                byte[] mac = hmac.ComputeHash(dataBytes);
                hex = BitConverter.ToString(mac).Replace("-", string.Empty).ToLowerInvariant();
            }

            string signatureValue = "sha256=" + hex;

            // TryAddWithoutValidation appends rather than replaces. Each message should therefore
            // be signed only once, because a second call would add second values for all three
            // headers.
            request.Headers.TryAddWithoutValidation("X-Telmedex-Key", _keyId);
            request.Headers.TryAddWithoutValidation("X-Telmedex-Timestamp", timestampValue);
            request.Headers.TryAddWithoutValidation("X-Telmedex-Signature", signatureValue);
        }

        /// <summary>
        /// Returns the timestamp this plugin will sign with for the presented clock reading,
        /// advancing the shared clock.
        /// </summary>
        /// <remarks>
        /// Three cases:
        /// <list type="number">
        /// <item><description>
        /// A forward tick (<c>nowMs</c> past the last assignment) wins — the signed timestamp is
        /// normally the current clock reading.
        /// </description></item>
        /// <item><description>
        /// A backward clock correction larger than <see cref="MaxBackwardClockStepMs"/> is
        /// deliberately trusted as an operator/NTP adjustment and jumps to real time.
        /// </description></item>
        /// <item><description>
        /// A same-or-earlier reading (a coarse-tick repeat, or a small local-clock correction)
        /// advances the last assignment by exactly 1 ms instead.
        /// </description></item>
        /// </list>
        /// </remarks>
        internal static long NextTimestampMs(long nowMs)
        {
            // Worked example with MaxBackwardClockStepMs at 1000. With last 100, a now of 100 or
            // 50 gives 101, and a now of 150 gives 150. With last 5000 and now 3000, the result is
            // 3000, so after such a jump earlier values can be issued again.
            long last;
            long next;
            do
            {
                // If another thread assigns between this read and the exchange, CompareExchange
                // fails and the choice is recomputed from the new value.
                last = Interlocked.Read(ref s_lastTimestampMs);
                // Forward ticks and small backward corrections keep the strict
                // same+1 ms behavior. A backward correction beyond the bounded margin is an
                // operator/NTP clock adjustment and jumps to real time.
                next = nowMs > last || last - nowMs > MaxBackwardClockStepMs
                    ? nowMs
                    : last + 1L;
            }
            while (Interlocked.CompareExchange(ref s_lastTimestampMs, next, last) != last);
            // next never equals the value it replaced.
            return next;
        }
    }
}
