/*
 * Converts decimal roubles to whole kopecks and back, and formats kopecks for display.
 */
using System;

namespace EldaNix
{
    internal static class Money
    {
        /// <summary>
        /// Example: 1.005 roubles gives 100.5, which rounds away from zero to 101 kopecks.
        /// </summary>
        public static long ToKopecks(decimal roubles)
            => (long)Math.Round(roubles * 100m, MidpointRounding.AwayFromZero);

        public static decimal ToRoubles(long kopecks)
            => kopecks / 100m;

        public static string Format(long kopecks)
            => ToRoubles(kopecks).ToString("0.00") + " ₽";
    }
}
