/*
 * Builds extra payment data for an iikoCard51 payment: null when the flag is off, otherwise data
 * that searches by guest phone in IikoRms scope. A blank phone throws.
 */
using Resto.Front.Api.Data.Payments;

namespace IxveZa.Front
{
    internal static class IikoPaymentAdditionalData
    {
        internal static IPaymentItemAdditionalData Create(bool iikoCard51, string phone)
        {
            if (!iikoCard51) return null;
            if (string.IsNullOrWhiteSpace(phone))
                throw new System.InvalidOperationException("Configured iikoCard51 external payment requires a guest phone.");
            return new IikoCard51PaymentItemAdditionalData
            {
                Credential = phone,
                SearchScope = IikoCard51SearchScope.IikoRms
            };
        }
    }
}
