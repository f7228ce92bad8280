/*
 * Contract with byte-array Protect and Unprotect operations for journal data.
 */
using System.Security.Cryptography;

namespace IxveZa.Infrastructure
{
    public interface IJournalProtector
    {
        byte[] Protect(byte[] cleartext);
        byte[] Unprotect(byte[] ciphertext);
    }
}
