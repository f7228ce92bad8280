/*
 * Encrypts journal bytes with Windows DPAPI under the current user's scope, adding a fixed entropy
 * value.
 */
using System.Security.Cryptography;
using System.Text;
using IxveZa.Core;

namespace IxveZa.Infrastructure
{
    /// <summary>Отдельная DPAPI-защита журнала, независимая от HMAC-секрета транспорта.</summary>
    public sealed class DpapiCurrentUserProtector : IJournalProtector
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IxveZaFront/journal/v1");

        public byte[] Protect(byte[] cleartext)
        {
            return ProtectedData.Protect(cleartext, Entropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] ciphertext)
        {
            // Throws CryptographicException for data protected by another user or with other
            // entropy.
            return ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.CurrentUser);
        }
    }
}
