/*
 * Chooses a guest phone automatically in shadow mode. A phone is chosen only when shadow mode and
 * the feature are both on, the order has no guest yet, the customer provider yields exactly one
 * non-empty id, and all of that customer's parseable phones normalize to one Russian mobile number
 * in +7 form. Phones that do not parse are skipped, while two different valid numbers cancel the
 * choice. Provider exceptions are swallowed and reported as no selection. ShadowPhoneTrack is a
 * stricter normalizer for track strings of 11 bare digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api;
using EldaNix.Models;

namespace EldaNix
{
    internal static class ShadowPhoneTrack
    {
        internal static bool TryNormalize(string track, out string phone)
        {
            phone = null;
            var digits = (track ?? string.Empty).Trim();
            // The length test runs first, so reading digits[1] is in range. For example,
            // "89161234567" gives "+79161234567", while the 10-digit "9161234567" and anything
            // with separators are rejected.
            if (digits.Length != 11 || (digits[0] != '7' && digits[0] != '8') || digits[1] != '9')
                return false;
            for (int i = 0; i < digits.Length; i++)
            {
                if (digits[i] < '0' || digits[i] > '9')
                    return false;
            }
            phone = "+7" + digits.Substring(1);
            return true;
        }
    }

}

namespace EldaNix
{
    internal static class ShadowAutoGuestSelector
    {
        public static bool TrySelectPhone(
            bool isShadowMode,
            bool isEnabled,
            bool hasExistingGuest,
            Func<IEnumerable<Guid>> customerIdsProvider,
            Func<Guid, IEnumerable<string>> phonesProvider,
            out Guid selectedCustomerId,
            out string normalizedPhone)
        {
            selectedCustomerId = Guid.Empty;
            normalizedPhone = null;
            // Any failed precondition returns false before either provider is called.
            if (!isShadowMode || !isEnabled || hasExistingGuest ||
                customerIdsProvider == null || phonesProvider == null)
                return false;
            try
            {
                Guid customerId;
                // The providers run inside the try, so their exceptions become a false result.
                if (!TrySelectSingleCustomerId(customerIdsProvider(), out customerId))
                    return false;
                var phones = phonesProvider(customerId);
                if (phones == null)
                    return false;

                string selectedPhone = null;
                foreach (var phone in phones)
                {
                    string normalized;
                    if (!TryNormalizeRussianMobile(phone, out normalized))
                        continue;
                    // The same number written differently is allowed: "+7 916 123-45-67" and
                    // "89161234567" both give "+79161234567" and do not conflict.
                    if (selectedPhone == null)
                        selectedPhone = normalized;
                    else if (!string.Equals(selectedPhone, normalized, StringComparison.Ordinal))
                        return false;
                }
                // The customer has no phone that normalizes.
                if (selectedPhone == null)
                    return false;

                selectedCustomerId = customerId;
                normalizedPhone = selectedPhone;
                return true;
            }
            catch
            {
                // Clears the outputs so every failure reports Guid.Empty and null.
                selectedCustomerId = Guid.Empty;
                normalizedPhone = null;
                return false;
            }
        }

        /// <summary>
        /// Keeps the digits and allows a '+' only at index 0, plus whitespace, '-', '(' and ')';
        /// any other character fails. Example: "+7 (916) 123-45-67" collects 79161234567, which
        /// becomes "+79161234567". Ten digits starting with 9 are also accepted.
        /// </summary>
        internal static bool TryNormalizeRussianMobile(string value, out string normalizedPhone)
        {
            normalizedPhone = null;
            if (string.IsNullOrWhiteSpace(value))
                return false;
            var digits = new StringBuilder(11);
            for (int i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (ch >= '0' && ch <= '9')
                    digits.Append(ch);
                else if (ch == '+' && i == 0)
                    continue;
                else if (!char.IsWhiteSpace(ch) && ch != '-' && ch != '(' && ch != ')')
                    return false;
            }
            var raw = digits.ToString();
            string national;
            if (raw.Length == 10 && raw[0] == '9')
                national = raw;
            else if (raw.Length == 11 && (raw[0] == '7' || raw[0] == '8') && raw[1] == '9')
                national = raw.Substring(1);
            else
                return false;

            normalizedPhone = "+7" + national;
            return true;
        }

        /// <summary>
        /// Reads at most two elements, so a long sequence is not fully enumerated. The method
        /// succeeds only for exactly one element that is not Guid.Empty.
        /// </summary>
        private static bool TrySelectSingleCustomerId(IEnumerable<Guid> customerIds, out Guid customerId)
        {
            customerId = Guid.Empty;
            if (customerIds == null)
                return false;
            using (var enumerator = customerIds.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    return false;
                var current = enumerator.Current;
                if (current == Guid.Empty || enumerator.MoveNext())
                    return false;
                customerId = current;
                return true;
            }
        }
    }
}
